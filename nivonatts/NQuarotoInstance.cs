using System;
using System.Text;

namespace nivonatts
{
	public class NQuarotoInstance : IDisposable
	{
		private IntPtr instance;
		private Encoding m_encUTF8;

		/// <summary>
		/// QUAROTO instance constructor
		/// </summary>

		public NQuarotoInstance()
		{
			// createInstance does not use m_encUTF8, so the order of these two lines does not
			// matter here.
			createInstance();
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
		}

		/// <summary>
		/// QUAROTO instance constructor with certificate
		/// </summary>
		/// <param name="certificateText">certificate text in byte array</param>
		public NQuarotoInstance(byte[] certificateText)
		{
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
			createInstance();

			// Only RangeException is rewrapped. Invalid, expired or over-limit certificates keep
			// their own exception types.
			try { loadCertificate(certificateText); }
			catch (RangeException e) { throw new InternalException("Failed to load certificate: " + e.Message); }
		}

		/// <summary>
		/// QUAROTO instance constructor with certificate
		/// </summary>
		/// <param name="certificateFileName">certificate filename</param>
		public NQuarotoInstance(string certificateFileName)
		{
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
			createInstance();

			try { loadCertificate(certificateFileName); }
			catch (RangeException e) { throw new InternalException("Failed to load certificate: " + e.Message); }
		}

		/// <summary>
		/// Create instance of NQuarotoInstance class
		/// </summary>
		/// <returns>Pointer to NQuarotoInstance</returns>
		private IntPtr createInstance()
		{
			// A missing tts_engine.dll surfaces as DllNotFoundException at this first native call,
			// not when the assembly loads.
			try { instance = QUAROTOCore.tts_create(); }
			catch (DllNotFoundException e) { throw new InternalException("Failed load engine library: " + e.Message); }

			// A zero handle with tts_errno at OK throws nothing. instance then stays zero, and
			// later members fail their own checks.
			if (instance == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			return instance;
		}

		/// <summary>
		/// Return attribute value from loaded customer certificate
		/// </summary>
		/// <param name="attribute">attribute value from loaded customer certificate</param>
		/// <returns>Attribute value from loaded customer certificate or NULL in case of illegal attribute</returns>
		public string certificateGet(string attribute)
		{
			if (instance == IntPtr.Zero)
				QUAROTOExceptions.throw_runtime("instance not loaded");

			if (attribute == null)
				QUAROTOExceptions.throw_nullpointer("Certificate attribute name is null");
			IntPtr pAttr = QUAROTOCore.tts_certificate_get(instance, m_encUTF8.GetBytesZ(attribute));
			// Throws on a null result, whereas NQuarotoCertificate.get returns null.
			if (pAttr == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			return QUAROTOStructs.PtrToString(pAttr, m_encUTF8);
		}

		/// <summary>
		/// Load certificate from byte array
		/// </summary>
		/// <param name="certificateText">certificate text in byte array</param>
		/// <returns>Peer of NQuarotoCertificate</returns>
		public NQuarotoCertificate loadCertificate(byte[] certificateText)
		{
			if (instance == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("instance not loaded");

			if (certificateText == null)
				QUAROTOExceptions.throw_nullpointer("Certificate text is null");
			// The bytes are passed as given, without re-encoding.
			IntPtr pCert = QUAROTOCore.tts_load_certificate(instance, certificateText);
			if (pCert == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			NQuarotoCertificate cert = new NQuarotoCertificate(instance);
			// Only the opaque internal pointer is copied, and the certificate data stays in native
			// memory.
			cert.cert = QUAROTOStructs.PtrToTTSCertificate(pCert);
			return cert;
		}

		/// <summary>
		/// Load certificate from file
		/// </summary>
		/// <param name="certificateFileName">certificate file name</param>
		/// <returns>Peer of NQuarotoCertificate</returns>
		public NQuarotoCertificate loadCertificate(string certificateFileName)
		{
			if (instance == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("instance not loaded");

			IntPtr pCert = QUAROTOCore.tts_load_certificate_file(instance, m_encUTF8.GetBytesZ(certificateFileName));
			if (pCert == IntPtr.Zero)
				QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());

			NQuarotoCertificate cert = new NQuarotoCertificate(instance);
			cert.cert = QUAROTOStructs.PtrToTTSCertificate(pCert);
			return cert;
		}

		/// <summary>
		/// Get engine version tag
		/// </summary>
		/// <returns>Engine version tag</returns>
		public string vendorTag()
		{
			IntPtr pVendorTag = QUAROTOCore.tts_vendor_tag();
			if (pVendorTag == IntPtr.Zero)
				QUAROTOExceptions.throw_nullpointer("instance not loaded");
			return QUAROTOStructs.PtrToString(pVendorTag, m_encUTF8);
		}

		#region IDisposable Members

		/// <summary>
		/// Dispose handle
		/// </summary>
		public void Dispose()
		{
			// The handle is cleared, so a second call does nothing and getInstance returns zero.
			if (instance != IntPtr.Zero)
				QUAROTOCore.tts_destroy(instance);
			instance = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Get peer of NQuarotoInstance
		/// </summary>
		/// <returns>Pointer of NQuarotoInstance</returns>
		public IntPtr getInstance()
		{
			return instance;
		}
	}

}
