/*
 * Enumerates four size-change modes: None, All, TopDown and LeftRight.
 */
namespace Evraro.Windows.Forms
{
    /// <summary>
    /// 窗体大小改变方式
    /// </summary>
    public enum SizeChangedMode
    {
        None,
        All,
        TopDown,
        LeftRight
    }
}
