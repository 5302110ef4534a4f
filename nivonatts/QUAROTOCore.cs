/*
 * Declares the native entry points of tts_engine.dll, all called with the C calling convention,
 * that NQuarotoInstance and NQuarotoStreamer wrap. Strings travel as zero-terminated UTF-8 byte
 * arrays built by GetBytesZ, and native results come back as raw pointers that the wrappers
 * marshal themselves. The wrappers treat a zero or null return as failure, then read tts_errno and
 * tts_errmsg to build the exception. If the DLL cannot be found, createInstance turns the
 * resulting DllNotFoundException into InternalException.
 */
using System;
using System.Runtime.InteropServices;

namespace nivonatts
{
	/// <summary>
	/// QUAROTOCore class imports the engine API functions
	/// </summary>
	internal class QUAROTOCore
	{
		//tts_engine
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_create();
		/// <summary>
		/// Dispose ignores this int result and clears its own copy of the handle whether or not the
		/// destroy succeeded.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_destroy(IntPtr instance);
		/// <summary>
		/// The filename is a zero-terminated UTF-8 byte array, and the returned pointer is read
		/// into tts_certificate by PtrToTTSCertificate.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_load_certificate_file(IntPtr instance, byte[] filename);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_load_certificate(IntPtr instance, byte[] certificate_text);
		/// <summary>
		/// A null return makes certificateGet throw from tts_errno instead of returning null.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_certificate_get(IntPtr tts, byte[] param_name);
		/// <summary>
		/// Takes no instance, so vendorTag works on a disposed object; it decodes the returned C
		/// string as UTF-8.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_vendor_tag();
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_load_voice(IntPtr tts, byte[] lib_path, byte[] vox_path); //(tts_instance *tts, const char* lib_path, const char* vox_path);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_unload_voice(IntPtr v);

		//tts_extra
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_pls_load(IntPtr v, byte[] filename);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_voice_param(IntPtr v, byte[] command, ref IntPtr io_val);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void tts_dict_cleanup(IntPtr v);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_dict_insert(IntPtr v, byte[] rule, byte[] change_with, int index);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_dict_load(IntPtr v, byte[] filename);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_dict_save(IntPtr v, byte[] filename, byte[] dict_id);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_dict_num_entries(IntPtr v);

		//tts_streamer
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_streamer_start(IntPtr v, byte[] t, float speed);
		/// <summary>
		/// Returns a native tts_wave that synth copies through PtrToTTSWave and then passes to
		/// tts_wave_delete, so no managed object keeps the native pointer.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_streamer_synth(IntPtr st, int num_samples);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_streamer_stop(IntPtr st);
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void tts_wave_delete(IntPtr w);

		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_streamer_add_voice(IntPtr st, IntPtr v);
		/// <summary>
		/// The buffer must hold num_samples*2 bytes of 16-bit audio; the result is the sample count
		/// written, and synthSamples maps 0 and negative results to exceptions.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_streamer_synth0(IntPtr st, byte[] samples, int num_samples);
		/// <summary>
		/// jump treats a zero return as failure, so a jump that skips no samples also throws.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_streamer_jump(IntPtr st, int length);
		/// <summary>
		/// getWarnings calls this repeatedly until it returns TTS_INPUT_WARNING_NONE, reading
		/// byte_offset, line and a UTF-8 message pointer on each pass.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern tts_input_warning_code tts_get_input_warning(IntPtr st, ref int byte_offset, ref int line, ref IntPtr msg);

		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int tts_pls_unload(IntPtr v, int id);

		/// <summary>
		/// The error text comes back as a C string; throw_tts_engine_exception decodes it, and a
		/// null pointer gives a null message.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr tts_errmsg();
		/// <summary>
		/// In synth, a null wave while this still reports OK marks the end of the stream rather
		/// than an error.
		/// </summary>
		[DllImport("tts_engine.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern tts_status tts_errno();
	}
}
