/*
 * Gathers digits from a keyboard-emulating scanner and, on a terminator, returns them as one code
 * if they reach the minimum length.
 */
using System.Text;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed class KeyboardWedgeScanner
{
  readonly TimeSpan _maximumGap;
  readonly int _minimumLength;
  readonly StringBuilder _buffer=new();
  DateTimeOffset? _last;
  public KeyboardWedgeScanner(TimeSpan maximumGap,int minimumLength=4)=>(_maximumGap,_minimumLength)=(maximumGap,minimumLength);
  public string? Push(char digit,DateTimeOffset at,bool terminator=false)
  {
    if(terminator){var v=_buffer.Length>=_minimumLength?_buffer.ToString():null;Reset();return v;}
    if(!char.IsDigit(digit))return null;
    // A slow gap drops earlier digits: with a 50 ms gap, digits at 0 and 200 ms leave only the
    // second.
    if(_last is{} l&&at-l>_maximumGap)_buffer.Clear();
    _buffer.Append(digit);_last=at;return null;
  }
  public void Reset(){_buffer.Clear();_last=null;}
}
