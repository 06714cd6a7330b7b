namespace BioImageOperation {
    /// <summary>
    /// Declared unsafe so members may use pointers; a linked list of labelled images.
    /// </summary>
    public unsafe struct ImageItemList {
        internal ImageItem *first;
    }
}
