/*
 * Checks how AudioOutputPath.BesideDocument picks where reading audio goes. xUnit builds a fresh
 * instance for each test, so each test gets its own temporary root, which is deleted with
 * everything in it on Dispose.
 */
using System;
using System.IO;
using FenteNo.Audio;
using Xunit;

namespace FenteNo.Audio.Tests;

public sealed class AudioOutputPathTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("fenteno-audio-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    [Fact]
    public void PutsTheFileBesideAnExistingDocumentNamedAfterIt()
    {
        var documents = Folder("Documents");
        var document = Path.Combine(documents, "Launch note.txt");
        File.WriteAllText(document, "Hello.");

        var path = AudioOutputPath.BesideDocument(document, Folder("Fallback"), "reading.mp3");

        Assert.Equal(Path.Combine(documents, "Launch note.mp3"), path);
        // Only the document is in the folder afterwards, so the call returns a path without
        // creating the file.
        Assert.Equal(new[] { document }, Directory.GetFiles(documents));
    }

    [Fact]
    public void DocumentInAHostCacheGetsTheFallbackFolderAndName()
    {
        // A document inside a folder laid out like a host application's cache is not written
        // beside; the fallback folder and name are used instead.
        var cache = Directory.CreateDirectory(Path.Combine(_root, "INetCache", "Content.Outlook")).FullName;
        var document = Path.Combine(cache, "Invoice.pdf");
        File.WriteAllText(document, "%PDF");
        var fallback = Folder("Fallback");

        Assert.Equal(Path.Combine(fallback, "reading.mp3"), AudioOutputPath.BesideDocument(document, fallback, "reading.mp3"));
    }

    [Fact]
    public void StepsPastATakenFallbackName()
    {
        var fallback = Folder("Fallback");
        File.WriteAllText(Path.Combine(fallback, "reading.mp3"), "taken");

        // With no document the fallback is used, and because its name is taken, a number goes
        // before the extension.
        var path = AudioOutputPath.BesideDocument(null!, fallback, "reading.mp3");

        Assert.Equal(Path.Combine(fallback, "reading (2).mp3"), path);
    }

    [Fact]
    public void DocumentPathNamingAFolderGetsTheFallbackNameInside()
    {
        var chosen = Folder("Chosen");

        Assert.Equal(Path.Combine(chosen, "notes.mp3"), AudioOutputPath.BesideDocument(chosen, Folder("Fallback"), "notes.mp3"));
        // A folder path gets the fallback name inside it, and a blank fallback name becomes
        // audio.mp3.
        Assert.Equal(Path.Combine(chosen, "audio.mp3"), AudioOutputPath.BesideDocument(chosen, Folder("Fallback"), " "));
    }
}
