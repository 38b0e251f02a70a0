/*
 * Declares a delegate type for methods that take one object array.
 */
namespace WelvaTra
{
    public delegate void MethodCallInvoker(object[] o);
}
