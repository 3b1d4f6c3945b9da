/*
 * Creates and caches the shared ISmartCardCore by loading a fixed class name from this assembly
 * through reflection. GetDefault builds it once under a lock on the factory type, and Reset clears
 * it so the next GetDefault builds a new one.
 */
using System;
using System.Reflection;

namespace Com.Jalsarix.SmartCard {
    public class SmartCardCoreFactory {
        private const string DEFAULT_IMPL_CLASS = "Com.Jalsarix.SmartCard.Impl.SmartCardCoreImpl";
        private static ISmartCardCore _defaultImpl = null;

        public static ISmartCardCore GetDefault() {
            lock (typeof(SmartCardCoreFactory)) {
                if (_defaultImpl == null) {
                    _defaultImpl = GetInstance(DEFAULT_IMPL_CLASS);
                }
                return _defaultImpl;
            }
        }

        public static void Reset() {
            lock (typeof(SmartCardCoreFactory)) {
                _defaultImpl = null;
            }
        }


        internal static ISmartCardCore GetInstance(String className) {
            // GetType searches only the assembly holding this factory and returns null when the
            // name is not found there.
            Type c = Assembly.GetAssembly(typeof(SmartCardCoreFactory)).GetType(className);
            
            if (c == null) {
                throw new SmartCardInitException("Unable to find the Impl class :" + className);
            }

            Type[] interfaces = c.GetInterfaces();
            bool allowed = false;
            // GetInterfaces also lists interfaces inherited from base types.
            foreach (Type type in interfaces) {
                if (type.Equals(typeof(ISmartCardCore))) {
                    allowed = true;
                    break;
                }
            }
            if (!allowed) {
                throw new SmartCardInitException("Implementation class does not derive from ISmartCardCore class");
            }

            try {
                // Construction failures are wrapped with cause UNKNOWN_ERROR.
                return (ISmartCardCore)Activator.CreateInstance(c);
            } catch (Exception e) {
                throw new SmartCardInitException(e);
            }
        }
    }

}
