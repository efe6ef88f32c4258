/*
 * Reads a text file aloud through the library's pipelines, with stubs standing in for real speech
 * services. The file is split into sentences, and an output path is chosen beside it. Each
 * synthesized sentence is appended to that file and is also submitted for dictation. The dictation
 * pipeline prints each transcribed text.
 */
using System;
using System.IO;
using FenteNo.Audio;
using FenteNo.Audio.Stubs;

if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/FenteNo.Example -- <text file>");
    return 1;
}

var file = Path.GetFullPath(args[0]);
var sentences = SentenceSplitter.Split(File.ReadAllText(file), SentenceSplitOptions.Default);
var output = AudioOutputPath.BesideDocument(file, Path.GetTempPath(), "reading.mp3");
Console.WriteLine($"Reading {sentences.Count} sentences into {output}");
// Creates or empties the output file so that the appends below start from nothing.
File.WriteAllBytes(output, Array.Empty<byte>());

var speech = new SpeechService();
var dictation = new OrderedTranscriptionPipeline(2, speech.TranscribeAsync, text => Console.WriteLine($"Dictated: {text}"));
using var reading = new SentencePlaybackPipeline(
    sentences,
    (sentence, token) => speech.SynthesizeAsync(sentence.Text, token),
    async (sentence, audio, token) =>
    {
        await File.AppendAllBytesAsync(output, audio, token);
        dictation.Submit(audio);
    },
    progress => Console.WriteLine($"{progress} {progress.SentenceText}"));

Console.WriteLine($"Result: {await reading.RunAsync()}");
await dictation.DrainAsync();
return 0;
