/*
 * Holds one synthesized result: sample rate, 16-bit samples and boundary marks, fixed at
 * construction.
 */
namespace nivonatts
{
public class NQuarotoWave
{
  private int sampleRate;
  private short [] samples;
  private NQuarotoBoundaryMark [] marks;
  
  /// <summary>
  /// The arrays are stored and returned by reference, not copied.
  /// </summary>
  public NQuarotoWave(int sampleRate, short [] samples, NQuarotoBoundaryMark [] marks)
  {
    this.sampleRate = sampleRate;
    this.samples = samples;
    this.marks = marks;
  }

  public NQuarotoBoundaryMark [] getMarks()
  {
    return marks;
  }

	public int getSampleRate()
  {
    return sampleRate;
  }
  
  public short [] getSamples()
  {
    return samples;
  }
}
}
