// Stand-in for the text-to-speech and speech-to-text services that the larger FenteNo program
// hands to this library; the example uses it in their place. Its "audio" is a text's UTF-8 bytes:
// synthesizing encodes the text and transcribing decodes the bytes, so what comes back is
// computed from what goes in.
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenteNo.Audio.Stubs;

public sealed class SpeechService
{
    public async Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellationToken)
    {
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        return Encoding.UTF8.GetBytes(text);
    }

    public async Task<string> TranscribeAsync(byte[] audio)
    {
        await Task.Yield();
        return Encoding.UTF8.GetString(audio);
    }
}
