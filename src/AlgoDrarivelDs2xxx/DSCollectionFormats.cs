namespace AlgoDrarivelDs2xxx
{
	/// <summary>
	///   JSON document that CollectDeviceInfo reports: error number, customer data and debug data.
	/// </summary>
	public class DebugJsonDoc<TErrNo, TKwargs, TDebug>
	{
		/// <summary>
		///   Builds the document from its three parts.
		/// </summary>
		public DebugJsonDoc(TErrNo errNo, TKwargs kwargs, TDebug debug)
		{
			// The properties are get-only, so a document cannot change after construction. The
			// snake-case names are kept because a JSON serializer writes them as keys by default.
			err_no = errNo;
			this.kwargs = kwargs;
			this.debug = debug;
		}

		/// <summary>
		///   Error number
		/// </summary>
		public TErrNo err_no { get; }

		/// <summary>
		///   Customer data
		/// </summary>
		public TKwargs kwargs { get; }

		/// <summary>
		///   Debug data
		/// </summary>
		public TDebug debug { get; }
	}

	/// <summary>
	///   Customer part of the device info: the part ID.
	/// </summary>
	public class DSCollectionCustomerFormat<T>
	{
		/// <summary>
		///   Holds the part ID.
		/// </summary>
		public DSCollectionCustomerFormat(T memoryMapCustomer)
		{
			// The value is fixed at construction.
			MemoryMapCustomer = memoryMapCustomer;
		}

		/// <summary>
		///   Part ID
		/// </summary>
		public T MemoryMapCustomer { get; }
	}

	/// <summary>
	///   Debug part of the device info: vendor and OEM certificate.
	/// </summary>
	public class DSCollectionDebugFormat<TVendor, TOem>
	{
		/// <summary>
		///   Holds both certificates.
		/// </summary>
		public DSCollectionDebugFormat(TVendor vendorCert, TOem oemCert)
		{
			// Both certificates are fixed at construction. Either may be null, since nothing here
			// checks them.
			VendorCert = vendorCert;
			OemCert = oemCert;
		}

		/// <summary>
		///   Vendor certificate
		/// </summary>
		public TVendor VendorCert { get; }

		/// <summary>
		///   OEM certificate
		/// </summary>
		public TOem OemCert { get; }
	}
}
