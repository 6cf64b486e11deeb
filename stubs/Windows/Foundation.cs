// Stand-in for the Windows Bluetooth LE API and its radio: the Windows Runtime event delegate.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
