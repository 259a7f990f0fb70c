using Zalvidor.Model;

namespace Zalvidor.Engine;

/// <summary>What one save takes from the store, captured together.</summary>
public static class SaveRequests
{
  /// <summary>Bookmarks are left out when they still read as they were opened and none points at a page that is gone.</summary>
  public static SaveRequest Of(MarkupStore store, string fileName, string openedBookmarks, byte[] ocrFont)
  {
    // Compared as JSON text, so a Bookmarks value of null in the request means "keep what the file
    // had".
    var bookmarksUnchanged = Json.Write<List<Bookmark>>(store.Bookmarks) == openedBookmarks && !Dangling(store.Bookmarks);
    var images = new Dictionary<string, RawImage>();
    // Only images that some markup refers to are copied; an id with no image behind it is skipped.
    foreach (var m in store.Markups)
      if (m.ImageId != null && store.Images.TryGetValue(m.ImageId, out var image))
        images[m.ImageId] = new RawImage(image.W, image.H, image.Data);
    // Link.Index is written on the clone, so the store's markups stay untouched.
    var markups = Clone.Deep<List<Markup>>(store.Markups);
    foreach (var m in markups)
      if (m.Link?.Page != null) m.Link.Index = store.PageIndexOf(m.Link.Page);
    return new SaveRequest
    {
      Pages = store.Pages.Select(p => new OutPage(p.Src, p.Index, p.Rotate, p.Was)).ToList(),
      Markups = markups,
      Viewports = markups.Where(m => m.Type == MarkupType.Viewport).ToList(),
      Redactions = markups.Where(m => m.Redact is { Count: > 0 }).ToList(),
      Scales = store.Scales.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
      Bookmarks = bookmarksUnchanged ? null : ToRaw(store.Bookmarks),
      Images = images,
      Layers = store.Layers.ToList(),
      HeaderFooter = store.HeaderFooter,
      FileName = fileName,
      Labels = store.Pages.Select(p => p.Label).ToList(),
      Ocr = store.Ocr.Select(OcrPageOf).ToList(),
      OcrFont = ocrFont,
    };

    bool Dangling(IEnumerable<Bookmark> list) =>
      list.Any(b => b.Page != null && store.PageIndexOf(b.Page) < 0 || Dangling(b.Children));

    List<RawBookmark> ToRaw(IEnumerable<Bookmark> list) =>
      list.Select(b =>
      {
        var index = store.PageIndexOf(b.Page);
        // A bookmark whose page is gone keeps its title and children but has no index.
        return new RawBookmark(b.Title, index < 0 ? null : index, ToRaw(b.Children));
      }).ToList();

    // Keys are "src:index".
    OcrPage OcrPageOf(KeyValuePair<string, string> kv)
    {
      // "2:5" gives source 2, page 5; a key without two integer parts throws.
      var parts = kv.Key.Split(':');
      return new OcrPage(int.Parse(parts[0]), int.Parse(parts[1]), LiveOcr(store, store.OcrLines.GetValueOrDefault(kv.Value) ?? []));
    }
  }

  /// <summary>Drops recognised lines that came from a markup which is no longer an image in the store.</summary>
  public static List<OcrText> LiveOcr(MarkupStore store, List<OcrText> lines)
  {
    // Returns the same list, not a copy, when no line came from a markup.
    if (!lines.Any(l => l.From != null)) return lines;
    return lines.Where(l => l.From == null || store.Get(l.From) is { Type: MarkupType.Image }).ToList();
  }
}
