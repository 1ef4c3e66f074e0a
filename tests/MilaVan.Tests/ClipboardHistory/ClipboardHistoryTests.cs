using System.Text;
using MilaVan.Core;

namespace MilaVan.Tests.ClipboardHistory;

public sealed class ClipboardHistoryTests : IDisposable
{
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    readonly string _folder = ClipboardHistoryStore.FolderIn(Path.Combine(Path.GetTempPath(), "milavan-" + Guid.NewGuid().ToString("N")));
    readonly TestProtection _protection = new();
    readonly TestClipboard _clipboard = new();
    readonly List<ClipboardHistoryStore> _stores = [];
    bool _active = true;

    public void Dispose()
    {
        // Written now, so no store's delayed write comes after the folder is gone.
        _stores.ForEach(s => s.Flush());
        var root = Path.GetDirectoryName(_folder)!;
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    ClipboardHistoryStore Store(ClipLimit? limit = null)
    {
        _stores.Add(new(_folder, limit ?? ClipLimit.Default, _protection));
        return _stores[^1];
    }

    ClipboardRecorder Recorder(ClipboardHistoryStore store, ClipLimits? limits = null) =>
        new(store, new TestPictures(), () => _active, limits);

    ClipRecordResult CopyText(ClipboardRecorder recorder, string text) => recorder.Record(_clipboard.CopyText(text));

    static byte[] Text(string text) => Encoding.Unicode.GetBytes(text + "\0");

    // The jobs

    [Fact]
    public void ACopyIsKeptSealedAndReadBackByTheNextStore()
    {
        var store = Store();

        var result = CopyText(Recorder(store), "my secret note");
        store.Flush();

        Assert.Equal(ClipRecorded.Added, result.Outcome);
        var again = Store();
        Assert.Equal("my secret note", again.Items.Single().Text);
        Assert.Equal(result.Item, again.Items.Single());
        foreach (var file in Directory.GetFiles(_folder))
            Assert.DoesNotContain("secret", Encoding.Unicode.GetString(File.ReadAllBytes(file)) + Encoding.UTF8.GetString(File.ReadAllBytes(file)));
    }

    [Fact]
    public void APinnedCopySurvivesTheLimit()
    {
        var store = Store(new ClipLimit(2, 0));
        var recorder = Recorder(store);
        var first = CopyText(recorder, "first").Item!;

        store.Pin(first.Id, true);
        foreach (var text in new[] { "b", "c", "d" }) CopyText(recorder, text);

        Assert.Equal(["first", "d", "c"], store.Items.Select(i => i.Text));
        Assert.True(store.Items[0].Pinned);
    }

    [Fact]
    public void DeletingAPictureRemovesItsFileToo()
    {
        var store = Store();
        var picture = Recorder(store).Record(_clipboard.Copy((ClipFormats.Png, Png))).Item!;
        Assert.Equal(Png, store.Picture(picture));
        Assert.Equal((3, 2), (picture.Width, picture.Height));

        store.Delete(picture.Id);
        store.Flush();

        Assert.Empty(store.Items);
        Assert.Null(store.Picture(picture));
        Assert.Empty(Store().Items);
    }

    [Fact]
    public void ClearingKeepsThePinnedCopies()
    {
        var store = Store();
        var recorder = Recorder(store);
        var kept = CopyText(recorder, "kept").Item!;
        CopyText(recorder, "gone");
        store.Pin(kept.Id, true);

        store.Clear();
        store.Flush();

        Assert.Equal("kept", Store().Items.Single().Text);
    }

    [Fact]
    public void ACopyMadeAgainMovesToTheTop()
    {
        var store = Store();
        var recorder = Recorder(store);
        var first = CopyText(recorder, "a").Item!;
        CopyText(recorder, "b");

        var again = CopyText(recorder, "a");

        Assert.Equal(ClipRecorded.Repeated, again.Outcome);
        Assert.Equal(["a", "b"], store.Items.Select(i => i.Text));
        Assert.Equal(first.Id, store.Items[0].Id);
        Assert.True(again.Item!.Copied >= first.Copied);
    }

    [Fact]
    public void WhatAPasswordManagerConcealsIsNotKept()
    {
        var store = Store();

        var result = Recorder(store).Record(_clipboard.Copy((ClipFormats.UnicodeText, Text("hunter2")), (ClipFormats.ExcludeFromMonitoring, [])));

        Assert.Equal(ClipRecorded.Concealed, result.Outcome);
        Assert.Empty(store.Items);
    }

    [Fact]
    public void ACopyPastTheItemBudgetIsNotKept()
    {
        var store = Store();

        var result = CopyText(Recorder(store, new ClipLimits(ItemBytes: 10)), "more than ten bytes");

        Assert.Equal(ClipRecorded.TooLarge, result.Outcome);
        Assert.Empty(store.Items);
    }

    [Fact]
    public void ALockedClipboardIsReportedAndReadOnTheRetry()
    {
        var store = Store();
        var recorder = Recorder(store);
        _clipboard.Locked = true;

        var locked = CopyText(recorder, "later");
        _clipboard.Locked = false;
        var retry = recorder.Record(_clipboard);

        Assert.Equal(ClipRecorded.Locked, locked.Outcome);
        Assert.Equal(ClipRecorded.Added, retry.Outcome);
    }

    [Fact]
    public void NothingIsReadWhileHistoryIsOff()
    {
        var store = Store();
        _active = false;

        var result = CopyText(Recorder(store), "private");

        Assert.Equal(ClipRecorded.Inactive, result.Outcome);
        Assert.Equal(0, _clipboard.Reads);
        Assert.Empty(store.Items);
    }

    [Fact]
    public void ASnippetFromHtmlKeepsItsFormatting()
    {
        var item = new ClipItem("1", ClipKind.RichText, DateTimeOffset.UtcNow, false, "h", "Hi there",
            Html: "Version:0.9\r\n<html><body><!--StartFragment--><b>Hi</b> there<!--EndFragment--></body></html>");

        var (plain, rich) = RichText.Body(RichImport.FromClipItem(item)!);

        Assert.Equal("Hi there", plain);
        Assert.Equal([new TextRun("Hi", Bold: true), new TextRun(" there")], rich!.Paragraphs.Single().Runs);
    }

    [Fact]
    public void ASnippetFromTextIsPlainParagraphs()
    {
        var item = new ClipItem("1", ClipKind.Text, DateTimeOffset.UtcNow, false, "h", "one\r\ntwo");

        var document = RichImport.FromClipItem(item)!;

        Assert.Equal(2, document.Paragraphs.Count);
        Assert.Equal(("one\ntwo", (RichDocument?)null), RichText.Body(document));
    }

    // Recording: what is read, and how often

    [Fact]
    public void TheSameChangeIsRecordedOnce()
    {
        var recorder = Recorder(Store());
        CopyText(recorder, "once");

        Assert.Equal(ClipRecorded.Unchanged, recorder.Record(_clipboard).Outcome);
        Assert.Equal(1, _clipboard.Reads);
    }

    [Fact]
    public void FormatsWithNothingToKeepAreUnsupported()
    {
        var store = Store();
        var recorder = Recorder(store);

        Assert.Equal(ClipRecorded.Unsupported, recorder.Record(_clipboard.Copy(("CF_LOCALE", [9, 4, 0, 0]))).Outcome);
        Assert.Equal(ClipRecorded.Unsupported, recorder.Record(_clipboard.Copy((ClipFormats.DibV5, new byte[40]))).Outcome);
        Assert.Empty(store.Items);
    }

    [Fact]
    public void ABitmapWhosePngPassesTheItemBudgetIsTooLargeButItsTextIsKept()
    {
        var store = Store();
        var recorder = Recorder(store, new ClipLimits(ItemBytes: 100, SourceBytes: 1000));
        var bitmap = new byte[50];

        var alone = recorder.Record(_clipboard.Copy((ClipFormats.Dib, bitmap)));
        var withText = recorder.Record(_clipboard.Copy((ClipFormats.UnicodeText, Text("caption")), (ClipFormats.Dib, bitmap)));

        Assert.Equal(ClipRecorded.TooLarge, alone.Outcome);
        Assert.Equal(ClipRecorded.Added, withText.Outcome);
        Assert.Null(withText.Item!.Picture);
    }

    [Fact]
    public void FilesAndFormattedTextComeBackWhole()
    {
        var store = Store();
        var recorder = Recorder(store);
        recorder.Record(_clipboard.Copy((ClipFormats.Files, ClipboardCapture.FileDrop([@"C:\a.txt", @"C:\b.txt"]))));
        recorder.Record(_clipboard.Copy((ClipFormats.UnicodeText, Text("bold")), (ClipFormats.Html, Encoding.UTF8.GetBytes("<b>bold</b>\0")),
            (ClipFormats.Png, Png)));
        store.Flush();

        var items = Store().Items;

        Assert.Equal([@"C:\a.txt", @"C:\b.txt"], items.Single(i => i.Kind == ClipKind.Files).Files!);
        var rich = items.Single(i => i.Kind == ClipKind.RichText);
        Assert.Equal("<b>bold</b>", rich.Html);
        Assert.Equal(Png, Store().Picture(rich));
    }

    // The store: loading, limits and failures

    [Fact]
    public void NothingIsUnsealedUntilTheItemsAreWanted()
    {
        var first = Store();
        CopyText(Recorder(first), "x");
        first.Flush();
        var before = _protection.Unsealed;
        var store = Store();
        var changes = 0;
        store.Changed += () => changes++;

        Assert.True(store.HasItems);
        Assert.False(store.IsLoaded);
        Assert.Equal(before, _protection.Unsealed);
        store.EnsureLoaded();
        Assert.True(store.IsLoaded);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ALowerLimitTrimsTheOldestAndTheirPictures()
    {
        var store = Store();
        var recorder = Recorder(store);
        var old = recorder.Record(_clipboard.Copy((ClipFormats.Png, Png))).Item!;
        CopyText(recorder, "new");

        store.Limit = new ClipLimit(1, 0);
        store.Trim();

        Assert.Equal("new", store.Items.Single().Text);
        Assert.Null(store.Picture(old));
    }

    [Fact]
    public void AStoreLoadedUnderALowerLimitIsTrimmed()
    {
        var first = Store();
        var recorder = Recorder(first);
        foreach (var text in new[] { "a", "b", "c" }) CopyText(recorder, text);
        first.Flush();

        Assert.Equal(["c"], Store(new ClipLimit(1, 0)).Items.Select(i => i.Text));
    }

    [Fact]
    public void AHistoryThatCannotBeUnsealedStartsEmptyAndIsWrittenOver()
    {
        Directory.CreateDirectory(_folder);
        var file = Path.Combine(_folder, "history.dat");
        File.WriteAllText(file, "sealed by another account");
        var store = Store();

        Assert.Empty(store.Items);
        CopyText(Recorder(store), "mine");
        store.Flush();
        Assert.Equal("mine", Store().Items.Single().Text);
    }

    [Fact]
    public void AFailedWriteIsTriedAgainByTheNextFlush()
    {
        var store = Store();
        CopyText(Recorder(store), "kept");
        _protection.Fails = true;

        store.Flush();
        _protection.Fails = false;
        Assert.Empty(Store().Items);
        store.Flush();

        Assert.Equal("kept", Store().Items.Single().Text);
    }
}
