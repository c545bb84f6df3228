namespace QuariTro
{
    /// <summary>
    /// Internal representation of an extracted image.
    /// </summary>
    internal class QuarevelImage
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string PageText { get; set; }
        public string Filename { get; set; }
        /// <summary>
        /// Stays null until the image file is read. Entries left null are never uploaded.
        /// </summary>
        public string Base64 { get; set; }
    }
}
