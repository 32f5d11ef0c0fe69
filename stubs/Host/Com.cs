// Stand-in for the host's COM helpers. There is no COM on this machine: GetActiveObject throws
// as it does when the program asked for is not running.
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: {progId} is not running", unchecked((int)0x800401E3));
        }
    }

    public static class DynamicPropertyExtensions
    {
        public static dynamic GetDynamicProperty(this object obj, string name)
        {
            return obj.GetType().InvokeMember(name, BindingFlags.GetProperty, null, obj, null);
        }
    }

    /// <summary>Reads properties of a late-bound object through reflection.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(object obj)
        {
            return new ReflectionDynamicWrapper(obj);
        }

        private class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object target;

            public ReflectionDynamicWrapper(object target)
            {
                this.target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetDynamicProperty(binder.Name);
                return true;
            }
        }
    }
}
