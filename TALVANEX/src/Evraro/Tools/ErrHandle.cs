using System;
using System.Windows.Forms;

namespace Evraro.Tools
{
    /// <summary>
    /// 异常处理回调
    /// </summary>
    /// <param name="title">异常标题</param>
    /// <param name="info">异常信息</param>
    /// <param name="IsTerminating">异常是否已经导致程序终结</param>
    public delegate void ExceptionHandler(String title, String info, Boolean IsTerminating);

}
