/*
 * Wraps one voice loaded into the native QUAROTO engine and exposes its dictionary, parameters,
 * PLS lexicons, name and sample rate. The constructor loads the voice and stores its native handle
 * in pVoice, and most methods check that handle before calling QUAROTOCore with strings turned
 * into UTF-8 bytes. Native failures become exceptions built from tts_errno and tts_errmsg, read
 * right after the failing call. After unload clears pVoice, those methods report "voice not
 * loaded".
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
namespace nivonatts
{

public partial class NQuarotoVoice : IDisposable
{
  /// <summary>
  /// Native engine handle taken from the NQuarotoInstance; the voice is loaded into it.
  /// </summary>
  private IntPtr tts_instance;

  /// <summary>
  /// Every argument and the engine handle are checked before tts_load_voice runs, so no null or
  /// zero handle reaches native code; a zero voice pointer back from the engine means the load
  /// failed.
  /// </summary>
  public NQuarotoVoice(NQuarotoInstance instance,
    String libFileName, String voxFileName)
  {
    if(instance == null)
    {
       QUAROTOExceptions.throw_nullpointer("Instance is null");
    }
    if(libFileName == null)
    {
       QUAROTOExceptions.throw_nullpointer("Voice lib is null");
    }
    if(voxFileName == null)
    {
       QUAROTOExceptions.throw_nullpointer("Voice vox is null");
    }
    
    tts_instance = instance.getInstance();
    if(tts_instance == IntPtr.Zero)
    {
       QUAROTOExceptions.throw_nullpointer("TTS instance is null");
    }
    
    m_encUTF8 = Encoding.GetEncoding("UTF-8");

    pVoice = QUAROTOCore.tts_load_voice(tts_instance,
            m_encUTF8.GetBytesZ(libFileName), m_encUTF8.GetBytesZ(voxFileName));

    if(pVoice == IntPtr.Zero)
    {
      QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
  }

  
  
  /// <summary>
  /// Splits the entry into pattern and substitution and calls the string overload, so both
  /// overloads share one set of checks and error handling.
  /// </summary>
  public void  dictInsert(DictEntry entry) 
  {
    if(entry == null)
    {
      QUAROTOExceptions.throw_nullpointer("entry is null");
    }
    dictInsert(entry.getPattern(), entry.getSubstitution());   
  }

  
  public void  dictInsert(String pattern, String substitution) 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    int ret;
    ret = QUAROTOCore.tts_dict_insert(pVoice, 
      m_encUTF8.GetBytesZ(pattern), m_encUTF8.GetBytesZ(substitution), -1);  
    
    // The dictionary and PLS calls signal failure with -1, while tts_voice_param and
    // tts_unload_voice signal it with 0.
    if(ret == -1)
    {
      QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }    
  }
  
  
  /// <summary>
  /// Returns whatever tts_dict_load gives back other than -1, which is reported as an engine error.
  /// </summary>
  public int dictLoad(String filename) 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }

    int ret = QUAROTOCore.tts_dict_load(pVoice, m_encUTF8.GetBytesZ(filename));
    if(ret == -1)
    {
      QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
    return ret;
  }
  
  
  public void  dictSave(String filename) 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    int ret = QUAROTOCore.tts_dict_save(pVoice, 
                  m_encUTF8.GetBytesZ(filename), m_encUTF8.GetBytesZ(""));
    if(ret == -1)
    {
      QUAROTOExceptions.throw_tts_engine_exception(QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
  }
  
  
  public DictEntry [] getDictEntries() 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }

	  int numEntries = QUAROTOCore.tts_dict_num_entries(pVoice);
	  // An empty dictionary gives null, not an empty array, so callers must check for null.
	  if (numEntries == 0) 
	  {
	    return null;
    }
    
    string pattern;
    string substitution;	
    
    DictEntry [] ret = new DictEntry[numEntries];
    
    QUAROTOStructs.tts_voice voice = 
                    QUAROTOStructs.PtrToTTSVoice(pVoice);
	  
    IntPtr [] vals = new IntPtr[numEntries];
    
    // voice.dict is read as an array of entry pointers: with 3 entries, three IntPtrs are copied,
    // and each is then marshalled to a tts_dict_entry whose rule and change_with become the
    // DictEntry pattern and substitution.
    Marshal.Copy(voice.dict, vals, 0 , numEntries);
	  
    for (int i = 0; i < numEntries; i++) 
    {
      QUAROTOStructs.tts_dict_entry entry = 
            (QUAROTOStructs.tts_dict_entry) 
            Marshal.PtrToStructure(vals[i], 
                        typeof(QUAROTOStructs.tts_dict_entry));
      pattern = entry.rule;
      substitution = entry.change_with;      
      ret[i] = new DictEntry(pattern, substitution);
    }
    return ret;
  }
  
  
  public Fetcher getFetcher() 
  {
    return null;
  }
  
  /// <summary>
  /// The engine is asked under a "get:" prefixed name, so speed becomes "get:speed"; the value is
  /// written back into ptr and cast to int.
  /// </summary>
  public int getIntParam(String name) 
  {
    String param = "get:";
    int res;
    IntPtr ptr = IntPtr.Zero;
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    if(name == null)
    {
      QUAROTOExceptions.throw_nullpointer("null param name");
    }
    param += name;
    res = QUAROTOCore.tts_voice_param(pVoice, 
                                m_encUTF8.GetBytesZ(param), ref ptr);
    if(res == 0)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                  QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
    return (int)ptr; 
  }
  
  
  
  /// <summary>
  /// Name and sample rate come from a tts_voice struct built from pVoice by PtrToTTSVoice on each
  /// call.
  /// </summary>
  public String  getName() 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }

     QUAROTOStructs.tts_voice voice = 
                      QUAROTOStructs.PtrToTTSVoice(pVoice);

     return voice.voice.name;
  }
  
  
  public int getSampleRate() 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    QUAROTOStructs.tts_voice voice;
    
    voice = QUAROTOStructs.PtrToTTSVoice(pVoice);
    
    return voice.sample_rate;
  }
  
  
  /// <summary>
  /// Same request as getIntParam, but ptr is read as the address of a string and decoded as UTF-8
  /// by PtrToString.
  /// </summary>
  public String getStringParam(String name) 
  {
    String param = "get:";
    int res;
    
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    if(name == null)
    {
      QUAROTOExceptions.throw_nullpointer("null param name");
    }
    param += name;
    IntPtr ptr = IntPtr.Zero;
    res = QUAROTOCore.tts_voice_param(pVoice, 
                                    m_encUTF8.GetBytesZ(param), ref ptr );
    if(res == 0)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                  QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
    return QUAROTOStructs.PtrToString(ptr, m_encUTF8);
  }
  
  
  /// <summary>
  /// The lexicon number from tts_pls_load is kept together with this voice in the returned
  /// NQuarotoPlsLexicon.
  /// </summary>
  public NQuarotoPlsLexicon plsLoad(String filename) 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    if(filename == null)
    {
      QUAROTOExceptions.throw_nullpointer("PLS filename is null");
    }

    int lexicon = QUAROTOCore.tts_pls_load(pVoice, 
                                        m_encUTF8.GetBytesZ(filename));
        
    if(lexicon == -1)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                      QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
    
    return new NQuarotoPlsLexicon(this, lexicon);
  }
  
  
  /// <summary>
  /// dictCleanup runs before the inserts, which go in array order; a null array fails at
  /// entries.Length after dictCleanup, and a null element is reported after the earlier entries are
  /// already inserted.
  /// </summary>
  public void setDictEntries(DictEntry [] entries) 
  {
    dictCleanup();
    for (int i = 0; i < entries.Length; i++)
    { 
      dictInsert(entries[i]);
    }
  }
  
  
  public void setFetcher(Fetcher fetcher) 
  {
  }
 
  
  public void setIntParam(String name, int val) 
  {
    String param = "set:";
    int res;
    
    // The integer travels as the pointer value itself under a "set:" prefixed name.
    IntPtr ptr = new IntPtr(val);
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    if(name == null)
    {
      QUAROTOExceptions.throw_nullpointer("null param name");
    }
    param += name;
    res = QUAROTOCore.tts_voice_param(pVoice, 
                              m_encUTF8.GetBytesZ(param), ref ptr );
    if(res == 0)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                                QUAROTOCore.tts_errno(), 
                                QUAROTOCore.tts_errmsg());
    }
  }
  
  
  public void setStringParam(String name, String val) 
  {
    String param = "set:";
    int res = -1;

    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }
    
    if(name == null)
    {
      QUAROTOExceptions.throw_nullpointer("null param name");
    }
    param += name;
     
    // The value is copied to unmanaged memory as ANSI text, not UTF-8, and freed before the result
    // is checked, so it is released on failure too.
    IntPtr ptr = Marshal.StringToHGlobalAnsi(val);   
    res = QUAROTOCore.tts_voice_param(pVoice, 
                                    m_encUTF8.GetBytesZ(param), ref ptr );
    Marshal.FreeHGlobal(ptr);
    if(res == 0)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                        QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
  }
  
  
  public void unload() 
  {
    if(pVoice == IntPtr.Zero)
    {
        QUAROTOExceptions.throw_runtime("voice not loaded");
    }

    int res = QUAROTOCore.tts_unload_voice(pVoice);
    if(res == 0)
    {
      QUAROTOExceptions.throw_tts_engine_exception(
                        QUAROTOCore.tts_errno(), QUAROTOCore.tts_errmsg());
    }
    // Clearing the handle makes later calls, a second unload included, report "voice not loaded".
    pVoice = IntPtr.Zero;
  }   
}
}
