using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Rfb;
using log4net;

namespace Com.Jalsarix.RcCore.Scan
{
	/// <summary>
	/// A factory to create S&amp;I Device core session.
	/// </summary>
	public class ScanCoreFactory 
	{
	    private static ScanCore defaultImpl = null;
		private const string DEFAULT_IMPL_CLASS = "Com.Jalsarix.RcCore.Scan.Impl.ScanCoreImpl";

		/// <summary>
	    /// Return the default implementation.
	    /// </summary>
		/// <returns> An implementation of ScanCore interface.</returns>
		public static ScanCore GetDefault()
		{
			// Locking on the type object makes the first call create exactly one default instance,
			// even when threads race.
			lock(typeof(ScanCoreFactory))
			{

				if(defaultImpl == null)
				{
					// Every later call returns the same cached instance, so the implementation
					// must be usable as a shared singleton.
					defaultImpl = ScanCoreFactory.GetInstance(DEFAULT_IMPL_CLASS);
				}
				return defaultImpl;
			}
		}

        /// <summary>
        /// Does the actual instantiation of the class.
        /// </summary>
        /// <returns> An implementation of the class with the name className and that derives from ScanCore interface.</returns>
	    private static ScanCore GetInstance(string className)
	    {

	        // Only this factory's own assembly is searched, so the implementation class must live
	        // in the same assembly.
	        var typeAssemblyCaller = System.Reflection.Assembly.GetAssembly(typeof(ScanCoreFactory)).GetType(className);
	        if (typeAssemblyCaller == null)
	        {
                throw new ScanCoreException("Unable to find the Impl class :" + className);
	        }
	        var imp = typeAssemblyCaller.GetInterfaces();
	        var implementsInterface = false;
	        // Only interfaces are checked, so a class that merely shares the name without
	        // implementing ScanCore is rejected before it is instantiated.
	        foreach (var i in imp)
	        {
                if(i.Equals(typeof(ScanCore)))
                {
                    implementsInterface = true;
                    break;
                }
	        }
	        if(!implementsInterface)
	        {
				throw new ScanCoreException("Implementation class does not derive from ScanCore class");
			}

	        try
	        {
                // Needs a public parameterless constructor. Any failure here surfaces as a
                // ScanCoreException.
                return (ScanCore)System.Activator.CreateInstance(typeAssemblyCaller);
			}
	        catch(System.Exception e)
	        {
				throw new ScanCoreException(e);
			}
	    }
    }
}
