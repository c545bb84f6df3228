/*
 * Notification categories; the code here sends Debug for traces and raw service responses.
 */
namespace QuariTro
{
  public enum NotifyType
  {
    None,
    All,
    Error,
    Information,
    Status,
    Debug
  }
}
