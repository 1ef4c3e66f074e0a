/*
 * Tests the store that keeps snippet pictures as files in a folder under the library. In a
 * separate dates file it also tracks since when each stored picture has gone unused. Keep writes
 * the pictures a library uses and updates those dates. Data reads a picture's bytes back by name,
 * WithData fills named pictures with bytes for export, and MoveTo carries the files to another
 * folder. Each test works in its own temporary root.
 */
using MilaVan.Core;

namespace MilaVan.Tests.Library;

public class PictureStoreTests : IDisposable
{
    static readonly DateTimeOffset Noon = new(2024, 3, 5, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Two pictures of different kinds; each has a File name under which the store keeps it.
    /// </summary>
    static readonly RichPicture Red = RichPicture.Of([0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4], Pictures.Png);
    static readonly RichPicture Blue = RichPicture.Of([0xFF, 0xD8, 0xFF, 9], Pictures.Jpeg);

    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    string Folder => Path.Combine(_root, "library");
    string Dates => Path.Combine(_root, "dates.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds a snippet whose rich text has one paragraph with one run per picture, and whose
    /// picture table is keyed by the same ids.
    /// </summary>
    static Snippet Showing(string id, params RichPicture[] pictures) =>
        new(id, "n", "", "", null, Noon, Noon, Rich: new RichDocument(
            [new RichParagraph(pictures.Select(p => (RichRun)new PictureRun(p.NewId, 0, 0)).ToList())],
            pictures.ToDictionary(p => p.NewId)));

    static SnippetLibrary Holding(params Snippet[] snippets) => SnippetLibrary.Empty with { Snippets = snippets };

    /// <summary>
    /// A copy without bytes, so Data has to find the picture on disk.
    /// </summary>
    static RichPicture NameOnly(RichPicture picture) => picture with { Data = null };

    [Fact]
    public void KeptPictureIsReadBackByItsName()
    {
        var store = new PictureStore(Folder, Dates);

        store.Keep(Holding(Showing("S", Red)), Noon);

        Assert.True(File.Exists(Path.Combine(Folder, Pictures.FolderName, Red.File)));
        Assert.Equal(Red.Data, store.Data(NameOnly(Red)));
    }

    [Fact]
    public void ExportCarriesThePicturesInline()
    {
        var store = new PictureStore(Folder, Dates);
        store.Keep(Holding(Showing("S", Red)), Noon);
        // As the library holds it after a read: the name alone.
        var read = LibraryFile.Parse(LibraryFile.Write(Holding(Showing("S", Red))));

        // Export and then WithData put the stored bytes back on the named pictures before they are
        // written inline.
        var export = LibraryFile.Write(store.WithData(LibraryEdits.Export(read)), withDeleted: false, PictureStorage.Inline);

        Assert.Equal(Red.Data, LibraryFile.Parse(export).Snippets.Single().Rich!.Pictures.Values.Single().Data);
    }

    [Fact]
    public void UnusedPicturesAreDatedFromWhenTheyWereFirstUnused()
    {
        var store = new PictureStore(Folder, Dates);
        store.Keep(Holding(Showing("S", Red, Blue)), Noon);
        // Both pictures are in use, so neither is dated.
        Assert.Equal(0, UnreferencedPictures.Load(Dates).Count);

        store.Keep(Holding(Showing("S", Blue)), Noon.AddHours(1));
        // Staying unused does not move the date; it keeps the hour the picture was first left out.
        store.Keep(Holding(Showing("S", Blue)), Noon.AddHours(2));
        Assert.Equal(Noon.AddHours(1), UnreferencedPictures.Load(Dates).Since(Red.File));

        // Used again, it is off the list; and a file that is gone is forgotten.
        store.Keep(Holding(Showing("S", Red)), Noon.AddHours(3));
        File.Delete(Path.Combine(Folder, Pictures.FolderName, Blue.File));
        store.Keep(Holding(Showing("S", Red)), Noon.AddHours(4));
        Assert.Equal(0, UnreferencedPictures.Load(Dates).Count);
    }

    [Fact]
    public void DatesOfAnotherFolderAreDropped()
    {
        new PictureStore(Folder, Dates).Keep(Holding(Showing("S", Red)), Noon);
        // An empty library leaves Red unused, so it gets a date.
        new PictureStore(Folder, Dates).Keep(Holding(), Noon);
        Assert.NotNull(UnreferencedPictures.Load(Dates).Since(Red.File));

        // Keeping for a different folder drops the dates recorded for the old one.
        new PictureStore(Path.Combine(_root, "other"), Dates).Keep(Holding(), Noon);

        Assert.Equal(0, UnreferencedPictures.Load(Dates).Count);
    }

    [Fact]
    public void OnlyTheStoresOwnNamesAreRead()
    {
        var store = new PictureStore(Folder, Dates);
        Directory.CreateDirectory(Path.Combine(Folder, Pictures.FolderName));
        File.WriteAllBytes(Path.Combine(Folder, "secret.png"), [1]);

        // A name that climbs out of the pictures folder is not read, even though the file exists.
        Assert.Null(store.Data(new RichPicture(Pictures.Png, "../secret.png")));
        // A picture that was never kept has no file, so Data returns null.
        Assert.Null(store.Data(NameOnly(Red)));
        // A picture that carries its bytes needs no file.
        Assert.Equal(Red.Data, store.Data(Red));
    }

    [Fact]
    public void KeepLeavesAPictureThatIsThereAndSkipsForeignNames()
    {
        var store = new PictureStore(Folder, Dates);
        var file = Path.Combine(Folder, Pictures.FolderName, Red.File);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, [7]);

        // Red's file already exists with other bytes, and the second picture's name points outside
        // the pictures folder.
        store.Keep(Holding(Showing("S", Red, new RichPicture(Pictures.Png, "../x.png", [1]))), Noon);

        // The existing file is not overwritten.
        Assert.Equal([7], File.ReadAllBytes(file));
        // Nothing is written outside the pictures folder.
        Assert.False(File.Exists(Path.Combine(Folder, "x.png")));
    }

    [Fact]
    public void MovedPicturesJoinThoseInTheOtherFolder()
    {
        var store = new PictureStore(Folder, Dates);
        store.Keep(Holding(Showing("S", Red, Blue)), Noon);
        var other = Path.Combine(_root, "other");
        var there = Path.Combine(other, Pictures.FolderName, Red.File);
        Directory.CreateDirectory(Path.GetDirectoryName(there)!);
        // The other folder already holds a file under Red's name, with different bytes.
        File.WriteAllBytes(there, [7]);

        var moved = store.MoveTo(other);

        // The old pictures folder is removed after the move.
        Assert.False(Directory.Exists(Path.Combine(Folder, Pictures.FolderName)));
        // The file already in the other folder is kept over the moved one.
        Assert.Equal([7], File.ReadAllBytes(there));
        // The returned store reads from the new folder.
        Assert.Equal(Blue.Data, moved.Data(NameOnly(Blue)));
    }
}
