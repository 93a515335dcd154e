/*
 * Declares a parameterless delegate type that returns nothing, nested in ManagerView.
 */
using System.IO.Pipes;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace PelreRel.Views;

public partial class ManagerView : UserControl
{
    /// <summary>
    /// Any method with no parameters and a void return fits this delegate.
    /// </summary>
    public delegate void AsyncMethodCaller();
}
