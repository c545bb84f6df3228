namespace QuarevelImageConnector
{
    /// <summary>
    /// Declared in the QuarevelImageConnector namespace, not QuariTro like the other
    /// types.
    /// </summary>
    internal class QuariTro
    {
    }
}
