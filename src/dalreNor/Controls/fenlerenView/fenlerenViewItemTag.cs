namespace dalreNor.Controls.fenlerenView {
    /// <summary>
    /// Подтэг для узла
    /// </summary>
    public class fenlerenViewItemTag {
        /// <summary>
        /// Marks a node as an authorization request, identified by RequestID.
        /// </summary>
        public bool IsAuthorizationRequest;
        public uint RequestID;
    }
}
