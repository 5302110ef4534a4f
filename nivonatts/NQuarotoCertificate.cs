using System;
using System.Text;

namespace nivonatts
{
	public class NQuarotoCertificate
	{
		internal QUAROTOStructs.tts_certificate cert;
		private IntPtr instance;
		private Encoding m_encUTF8;

		private NQuarotoCertificate() { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="instance">NQuaroto instance pointer</param>
		public NQuarotoCertificate(IntPtr instance)
		{
			this.instance = instance;
			m_encUTF8 = Encoding.GetEncoding("UTF-8");
		}
		/// <summary>
		/// Return attribute value from loaded customer certificate
		/// </summary>
		/// <param name="attribute">attribute value from loaded customer certificate</param>
		/// <returns>Attribute value from loaded customer certificate or NULL in case of illegal attribute</returns>
		public string get(string attribute)
		{
			// Unlike NQuarotoInstance.certificateGet, an unknown attribute gives null here instead
			// of an exception.
			IntPtr pAttr = QUAROTOCore.tts_certificate_get(instance, m_encUTF8.GetBytesZ(attribute));
			return QUAROTOStructs.PtrToString(pAttr, m_encUTF8);
		}
	}
}
