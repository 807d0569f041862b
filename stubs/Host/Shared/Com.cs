// Stand-in for the host application's COM helpers. This machine has no COM: binding to a running
// application fails the way it does on Windows when that application is not running.
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running \"{progId}\" object.", MK_E_UNAVAILABLE);
        }
    }

    /// <summary>Late-bound property reads on a COM object through reflection.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(this object target) => new Wrapper(target);

        private class Wrapper : DynamicObject
        {
            private readonly object _target;

            public Wrapper(object target) => _target = target;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = _target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, _target, null);
                return true;
            }
        }
    }
}
