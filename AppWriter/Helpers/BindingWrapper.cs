using System.Reflection;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Late-bound calls on COM objects (through their IDispatch), so no interop assembly of the
    /// application is needed.
    /// </summary>
    public static class BindingWrapper
    {
        public static object GetProperty(object target, string name, object[] args = null)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, args);
        }

        public static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }

        public static object InvokeMethod(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }
    }
}
