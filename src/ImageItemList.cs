namespace BioImageOperation {
    /// <summary>
    /// Declared unsafe so members may use pointers.
    /// </summary>
    public unsafe struct ImageItemList {
        internal ImageItem *first;
    }
}
