/*
 * Runs Store against a real database in a temporary data folder, set through CLIPPIN_DATA before
 * any test runs. Each test starts by clearing every clip, then adds clips through helpers that
 * look their ids up again with List.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace ClipPin.Tests;

internal static class TestData
{
    // Store.Dir is read once, so the data folder is pointed at a fresh temporary one before any test runs.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("CLIPPIN_DATA", Directory.CreateTempSubdirectory("clippin-").FullName);
}

// One class, so its tests run one after another on the one clip.db.
public class StoreTests
{
    private readonly Store store;
    /// <summary>
    /// The store keeps this same Settings object, so a test that changes KeepRecent here affects
    /// the store's later adds.
    /// </summary>
    private readonly Settings settings = new();

    public StoreTests()
    {
        store = new Store(settings);
        // An empty query lists every clip, pinned ones included, so this clears what earlier tests
        // left in the shared database.
        foreach (var it in store.List("")) store.Delete(it.Id);
    }

    // used_at is in milliseconds; the pause keeps the order of the adds apart.
    private long Add(string text)
    {
        Thread.Sleep(3);
        store.Add("text", text, null, "t" + text, "notepad");
        return store.List("").First(i => i.Text == text).Id;
    }

    private (long Id, string Path) AddImage(string hash)
    {
        Thread.Sleep(3);
        var path = Path.Combine(Store.ImageDir, hash + ".png");
        // The file exists so later asserts can tell whether the store removed it.
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        store.Add("image", null, path, hash, null);
        return (store.List("").First(i => i.ImagePath == path).Id, path);
    }

    private List<string?> Texts() => store.List("").Select(i => i.Text).ToList();

    [Fact]
    public void AddRecordsTextAndImagesAndARepeatMovesToTheTopWithoutADuplicate()
    {
        Add("alpha");
        var (_, path) = AddImage("IMG1");
        Add("beta");
        Add("alpha");

        var items = store.List("");
        // The second add of alpha moves it above beta instead of adding a row, and the image,
        // having no text, lists as null.
        Assert.Equal(new[] { "alpha", "beta", null }, items.Select(i => i.Text));
        Assert.Equal(("image", path), (items[2].Kind, items[2].ImagePath));
        Assert.Equal(("text", "notepad"), (items[0].Kind, items[0].Source));
    }

    [Fact]
    public void PruneKeepsTheNewestUnpinnedAndEveryPinnedClipAndDeletesPrunedImages()
    {
        settings.KeepRecent = 3;
        var (img, path) = AddImage("OLD");
        var pinned = Add("pinned");
        store.SetPinned(pinned, true);
        Add("one");
        Add("two");
        Add("three");

        // Four unpinned clips exceed the limit of 3, so only the oldest, the image, is dropped,
        // and its file goes with it; the pinned clip does not count.
        Assert.Equal(new[] { "pinned", "three", "two", "one" }, Texts());
        Assert.DoesNotContain(store.List(""), i => i.Id == img);
        Assert.False(File.Exists(path));

        settings.KeepRecent = 0;   // held at 1
        Add("four");
        Assert.Equal(new[] { "pinned", "four" }, Texts());
    }

    [Fact]
    public void SearchFindsTextContainingTheQuery()
    {
        Add("hello world");
        Add("goodbye");
        AddImage("IMG2");

        // Matching is by substring, so lo w is found inside hello world, and the image never
        // matches.
        Assert.Equal(new[] { "hello world" }, store.List("lo w").Select(i => i.Text));
        Assert.Equal(3, store.List("").Count);
    }

    [Fact]
    public void PinnedClipsComeFirstWithSlotsNumberedGroupByGroup()
    {
        var a = Add("a");
        var b = Add("b");
        var c = Add("c");
        var d = Add("d");
        foreach (var id in new[] { a, b, c }) store.SetPinned(id, true);
        store.SetGroup(b, "work");

        var items = store.List("");
        // Pinned clips list in pin order, a, b, c, not by recency, and unpinned d follows them.
        Assert.Equal(new[] { "a", "b", "c", "d" }, items.Select(i => i.Text));
        Assert.Equal(new[] { true, true, true, false }, items.Select(i => i.Pinned));
        // The default group (first pin) comes before "work", so c gets slot 2 and b slot 3.
        Assert.Equal(new[] { 1, 3, 2, 0 }, items.Select(i => i.Slot));

        store.SetPinned(a, false);
        var unpinned = store.List("").Single(i => i.Id == a);
        Assert.False(unpinned.Pinned);
        // Unpinning resets the slot to 0, the value unpinned clips carry.
        Assert.Equal(0, unpinned.Slot);
    }

    [Fact]
    public void MovePinSwapsOnlyWithinTheSameGroup()
    {
        var a = Add("a");
        var b = Add("b");
        var c = Add("c");
        foreach (var id in new[] { a, b, c }) store.SetPinned(id, true);
        store.SetGroup(b, "work");

        store.MovePin(c, -1);   // passes over b in the other group
        Assert.Equal(new[] { "c", "b", "a" }, Texts());
        store.MovePin(c, -1);   // already first in its group
        store.MovePin(b, 1);    // alone in its group
        Assert.Equal(new[] { "c", "b", "a" }, Texts());
        // Moving down swaps c with a, its only group neighbour, while b keeps its place between
        // them.
        store.MovePin(c, 1);
        Assert.Equal(new[] { "a", "b", "c" }, Texts());
    }

    [Fact]
    public void SetGroupTrimsAndBlankMeansTheDefaultGroup()
    {
        var a = Add("a");
        var b = Add("b");
        var c = Add("c");
        store.SetGroup(a, "  work ");
        store.SetGroup(b, "home");
        store.SetGroup(c, "work");

        // The padded name was trimmed, so a and c share one work entry.
        Assert.Equal(new[] { "home", "work" }, store.Groups());
        Assert.Equal("work", store.List("").Single(i => i.Id == a).GroupName);

        store.SetGroup(b, "   ");
        store.SetGroup(c, null);
        // Whitespace and null both mean the default group, which has a null GroupName and is not
        // listed by Groups.
        Assert.Null(store.List("").Single(i => i.Id == b).GroupName);
        Assert.Equal(new[] { "work" }, store.Groups());
    }

    [Fact]
    public void DeleteRemovesTheClipAndItsImageFile()
    {
        var (img, path) = AddImage("IMG3");
        var a = Add("a");

        store.Delete(img);
        store.Delete(a);

        Assert.Empty(store.List(""));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void TouchMovesAClipToTheTop()
    {
        var a = Add("a");
        Add("b");
        // Keeps the Touch time apart from the add of b at millisecond resolution.
        Thread.Sleep(3);

        store.Touch(a);

        Assert.Equal(new[] { "a", "b" }, Texts());
    }
}
