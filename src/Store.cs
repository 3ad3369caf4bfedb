/*
 * Keeps clipboard history in an SQLite file and image files under a data folder. Add inserts a row
 * or, when the hash already exists, only refreshes its use time. It then prunes unpinned rows
 * beyond the KeepRecent limit, deleting their image files. List returns at most 300 rows, pinned
 * first, with a slot number computed per pinned row. Pin order is assigned by SetPinned and
 * swapped between neighbours by MovePin. ClipItem carries one row plus display helpers for the
 * list.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ClipPin;

/// <summary>
/// One history row as read by Store.List, with display-only properties derived from its fields.
/// </summary>
public sealed class ClipItem
{
    public long Id;
    public string Kind = "";
    public string? Text;
    public string? ImagePath;
    public string? Source;
    public bool Pinned;
    public int Slot;           // 고정 아이템 순번(1부터), 비고정은 0
    public string? GroupName;  // 고정 서랍 이름, NULL=기본 서랍
    private System.Windows.Media.Imaging.BitmapImage? thumb;  // 디코드 캐시

    // 고정 서랍의 표시 이름
    public string Group => PinnedGroup(GroupName);
    /// <summary>
    /// For example, null or "  " gives "📌 고정", and " Work " gives "📌 Work".
    /// </summary>
    public static string PinnedGroup(string? name) => "📌 " + (string.IsNullOrWhiteSpace(name) ? "고정" : name.Trim());

    /// <summary>
    /// Only slots 1 to 9 get a digit; higher slots and unpinned rows show nothing.
    /// </summary>
    public string SlotText => Slot is >= 1 and <= 9 ? Slot.ToString() : "";

    public string Preview
    {
        get
        {
            // Splitting on a null separator array splits on any whitespace, so runs of spaces and
            // newlines collapse into single spaces.
            var flat = Kind == "image" ? "[이미지]" : string.Join(' ', (Text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // 긴 텍스트는 200자에서 자른다.
            return flat.Length <= 200 ? flat : flat[..200] + "…";
        }
    }
    public System.Windows.Media.Imaging.BitmapImage? Thumb
    {
        get
        {
            if (ImagePath == null) return null;
            try
            {
                if (thumb is not null) return thumb;  // 이미 디코드한 썸네일 재사용
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // EndInit에서 한 번에 읽어 들인다
                bmp.DecodePixelWidth = 96;  // 목록이 작은 썸네일이라 디코드도 그만큼만
                // Uri needs an absolute path here; a bad path throws and is caught below. Nothing
                // is cached after a failure, so the next read tries again.
                bmp.UriSource = new Uri(ImagePath);
                bmp.EndInit();
                // A frozen bitmap can be used from threads other than the one that created it.
                bmp.Freeze();
                return thumb = bmp;
            }
            catch { return null; }
        }
    }
}

/// <summary>SQLite 보관소. 에폭(Epoch)-ms 시각, 해시 중복 제거, 고정 아이템은 보관 개수에서 제외.</summary>
internal sealed class Store
{
    /// <summary>
    /// The CLIPPIN_DATA environment variable, when set, replaces the default AppData folder.
    /// </summary>
    public static readonly string Dir = Environment.GetEnvironmentVariable("CLIPPIN_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipPin");
    public static readonly string ImageDir = Path.Combine(Dir, "images");

    private readonly SqliteConnection db;
    private readonly Settings settings;

    public Store(Settings settings)
    {
        this.settings = settings;
        // Creating images also creates the parent Dir, where clip.db is opened next.
        Directory.CreateDirectory(ImageDir);
        db = new SqliteConnection("Data Source=" + Path.Combine(Dir, "clip.db"));
        db.Open();
        Exec(@"CREATE TABLE IF NOT EXISTS items(
  id INTEGER PRIMARY KEY, kind TEXT NOT NULL, text TEXT, image_path TEXT,
  hash TEXT NOT NULL UNIQUE, source_app TEXT,
  pinned INTEGER NOT NULL DEFAULT 0, pin_order INTEGER, used_at INTEGER NOT NULL)");
        // 마이그레이션 — 열이 이미 있으면 SqliteException
        try { Exec("ALTER TABLE items ADD COLUMN group_name TEXT"); } catch (SqliteException) { }
    }

    /// <summary>
    /// Null values are bound as SQL NULL. The caller owns and disposes the returned command.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] p)
    {
        var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (k, v) in p) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] p)
    {
        using var c = Cmd(sql, p);
        c.ExecuteNonQuery();
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Add(string kind, string? text, string? imagePath, string hash, string? source)
    {
        // On a duplicate hash the existing row keeps its text, pin and group; only used_at moves,
        // so it rises to the top of the unpinned list.
        Exec(@"INSERT INTO items(kind,text,image_path,hash,source_app,used_at) VALUES($k,$t,$i,$h,$s,$u)
ON CONFLICT(hash) DO UPDATE SET used_at=$u",
            ("$k", kind), ("$t", text), ("$i", imagePath), ("$h", hash), ("$s", source), ("$u", Now()));
        Prune();
    }

    public List<ClipItem> List(string query)
    {
        // Slots order the drawers by their smallest pin_order, then rows within a drawer by
        // pin_order. For example, drawer A has orders 2 and 5 and the default drawer has 3: A's
        // rows get slots 1 and 2, the default row gets 3. Slots are computed over all pinned rows,
        // before the search filter applies.
        var list = new List<ClipItem>();
        // 고정 아이템 순번은 윈도우 함수로 매긴다
        using var c = Cmd(@"WITH pg AS (
  SELECT p.id,
    ROW_NUMBER() OVER (
      ORDER BY (SELECT MIN(z.pin_order) FROM items z
                WHERE z.pinned=1 AND COALESCE(z.group_name,'')=COALESCE(p.group_name,'')),
               p.pin_order) AS slot
  FROM items p WHERE p.pinned=1)
SELECT a.id,a.kind,a.text,a.image_path,a.source_app,a.pinned,IFNULL(pg.slot,0),a.group_name
FROM items a LEFT JOIN pg ON pg.id=a.id
WHERE $q='' OR a.text LIKE '%'||$q||'%'
ORDER BY a.pinned DESC, a.pin_order, a.used_at DESC LIMIT 300", ("$q", query));
        // A non-empty query matches text only, so image rows with NULL text drop out. % and _
        // typed in the query act as LIKE wildcards.
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new ClipItem
            {
                Id = r.GetInt64(0), Kind = r.GetString(1),
                Text = r.IsDBNull(2) ? null : r.GetString(2),
                ImagePath = r.IsDBNull(3) ? null : r.GetString(3),
                Source = r.IsDBNull(4) ? null : r.GetString(4),
                Pinned = r.GetInt32(5) == 1, Slot = r.GetInt32(6),
                GroupName = r.IsDBNull(7) ? null : r.GetString(7)
            });
        return list;
    }

    /// <summary>서랍 이름 목록(이름순). 이름이 NULL인 행은 제외.</summary>
    public List<string> Groups()
    {
        var list = new List<string>();
        // A drawer name appears only while some row still carries it.
        using var c = Cmd("SELECT DISTINCT group_name FROM items WHERE group_name IS NOT NULL ORDER BY 1");
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// A blank or whitespace-only name becomes NULL, which puts the row back in the default drawer.
    /// </summary>
    public void SetGroup(long id, string? group) =>
        Exec("UPDATE items SET group_name=NULLIF(TRIM($g),'') WHERE id=$id", ("$g", group ?? ""), ("$id", id));

    /// <summary>사용 시각을 갱신해 최근 항목으로 올린다</summary>
    public void Touch(long id) =>
        Exec("UPDATE items SET used_at=$u WHERE id=$id", ("$u", Now()), ("$id", id));

    public void SetPinned(long id, bool pin)
    {
        // Pinning takes the largest pin_order in the table plus one, so the item goes last;
        // pinning an already pinned item also moves it last. The drawer name is kept either way.
        if (pin)
            Exec("UPDATE items SET pinned=1, pin_order=(SELECT IFNULL(MAX(pin_order),0)+1 FROM items) WHERE id=$id", ("$id", id));
        else
            Exec("UPDATE items SET pinned=0, pin_order=NULL WHERE id=$id", ("$id", id));
    }

    /// <summary>고정 순번을 한 칸 올리거나 내린다(같은 서랍 안에서만).</summary>
    public void MovePin(long id, int dir)
    {
        // For dir < 0 this finds the nearest smaller pin_order in the same drawer, otherwise the
        // nearest larger one. The third column is the item's own order.
        using var c = Cmd($@"SELECT id, pin_order, (SELECT pin_order FROM items WHERE id=$id) FROM items
WHERE pinned=1 AND pin_order {(dir < 0 ? "<" : ">")} (SELECT pin_order FROM items WHERE id=$id)
  AND COALESCE(group_name,'')=COALESCE((SELECT group_name FROM items WHERE id=$id),'')
ORDER BY pin_order {(dir < 0 ? "DESC" : "ASC")} LIMIT 1", ("$id", id));
        using var r = c.ExecuteReader();
        // With no neighbour in that direction (first or last in its drawer), nothing changes.
        if (!r.Read()) return;
        long other = r.GetInt64(0), otherOrder = r.GetInt64(1), mine = r.GetInt64(2);
        // The reader is closed so the two updates run on the connection with no open reader.
        r.Close();
        // Swaps the two orders: with mine = 4 and the neighbour at 2, this row gets 2 and the
        // neighbour gets 4.
        Exec("UPDATE items SET pin_order=$o WHERE id=$id", ("$o", otherOrder), ("$id", id));
        Exec("UPDATE items SET pin_order=$o WHERE id=$id", ("$o", mine), ("$id", other));
    }

    public void Delete(long id)
    {
        // A missing row or a NULL path gives a null string, and DeleteFile ignores it.
        using (var c = Cmd("SELECT image_path FROM items WHERE id=$id", ("$id", id)))
            DeleteFile(c.ExecuteScalar() as string);
        Exec("DELETE FROM items WHERE id=$id", ("$id", id));
    }

    private void Prune()
    {
        // Selects unpinned rows outside the newest KeepRecent by used_at, with a minimum of 1. For
        // example, with a limit of 50 and 53 unpinned rows, the 3 oldest are removed.
        var excess = $@"FROM items WHERE pinned=0 AND id NOT IN
  (SELECT id FROM items WHERE pinned=0 ORDER BY used_at DESC LIMIT {Math.Max(1, settings.KeepRecent)})";
        // Image paths are read before the rows are deleted, because the paths are gone afterwards.
        using (var c = Cmd("SELECT image_path " + excess + " AND image_path IS NOT NULL"))
        using (var r = c.ExecuteReader())
            while (r.Read()) DeleteFile(r.GetString(0));
        Exec("DELETE " + excess);
    }

    private static void DeleteFile(string? path)
    {
        // File.Delete does not throw for a file that no longer exists; other IO errors are
        // ignored.
        try { if (path != null) File.Delete(path); } catch (IOException) { }
    }

}
