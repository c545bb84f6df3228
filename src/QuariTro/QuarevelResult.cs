/*
 * Outcome of a step: a success flag plus a message on failure.
 */
namespace QuariTro
{
    public class QuarevelResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
