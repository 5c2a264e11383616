// A plain stand-in for the game server: the board, the city and name lists, the cards, the help slides and the media it serves.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Jaltador.Server;

public record Tile(int Index, string Name, string Kind, string Color, int Price, int Rent, int Group);
public record Card(string Text, int Cash, bool JailCard = false);

static class Content
{
    /// <summary>Tehran's districts and landmarks in the classic layout: groups 0–7 in pairs and triples.</summary>
    static readonly string[] TileNames = {
        "آغاز", "شوش", "شانس", "مولوی", "مالیات بر درآمد", "راه\u200Cآهن تهران", "ناصرخسرو", "رویداد", "بازار بزرگ", "سبزه\u200Cمیدان",
        "زندان", "خیابان انقلاب", "اداره برق", "میدان آزادی", "پارک لاله", "پایانه غرب", "یوسف\u200Cآباد", "شانس", "امیرآباد", "پارک ملت",
        "پارک", "ونک", "رویداد", "گیشا", "سعادت\u200Cآباد", "فرودگاه مهرآباد", "شهرک غرب", "برج میلاد", "آب و فاضلاب", "پل طبیعت",
        "برو به زندان", "دربند", "تجریش", "شانس", "نیاوران", "فرودگاه امام", "رویداد", "کاخ سعدآباد", "عوارض شهرداری", "زعفرانیه" };
    static readonly int[][] Groups = { new[] { 1, 3 }, new[] { 6, 8, 9 }, new[] { 11, 13, 14 }, new[] { 16, 18, 19 }, new[] { 21, 23, 24 }, new[] { 26, 27, 29 }, new[] { 31, 32, 34 }, new[] { 37, 39 } };
    static readonly string[] GroupColors = { "#8B5A2B", "#8FD3F0", "#D6569F", "#F39A2E", "#E2363B", "#F2D633", "#2EA65A", "#2D5FB8" };
    public static readonly Tile[] Board = Enumerable.Range(0, 40).Select(MakeTile).ToArray();

    static Tile MakeTile(int i)
    {
        string kind = i == 0 ? "start" : i == 10 ? "jail" : i == 20 ? "park" : i == 30 ? "gojail" : i is 2 or 7 or 17 or 22 or 33 or 36 ? "card" :
            i is 4 or 38 ? "tax" : i % 10 == 5 ? "station" : i is 12 or 28 ? "utility" : "property";
        if (kind == "station") return new Tile(i, TileNames[i], kind, "#5E6B73", 200, 25, -1);
        if (kind == "utility") return new Tile(i, TileNames[i], kind, "#7FB3C8", 150, 4, -1);
        if (kind != "property") return new Tile(i, TileNames[i], kind, "#D9C9A3", 0, 0, -1);
        int g = Array.FindIndex(Groups, x => x.Contains(i)), at = Array.IndexOf(Groups[g], i);
        // Prices rise around the board; the last deed of a triple costs 20 more, and the last pair 350 and 400.
        int price = g == 7 ? 350 + 50 * at : 60 + 40 * g + (at == 2 ? 20 : 0);
        return new Tile(i, TileNames[i], kind, GroupColors[g], price, price / 10, g);
    }
    public static int BuildCost(Tile t) => 50 * (t.Group / 2 + 1);
    public static int[] BuildingRents(Tile t) => new[] { 5, 15, 40, 55, 70 }.Select(m => m * t.Rent).ToArray();
    public static IEnumerable<Tile> Group(int g) => Board.Where(t => t.Group == g);

    /// <summary>Board3D's CityNames, in that order (31 and 32 are the islands).</summary>
    public static readonly string[] Cities = { "تهران", "اصفهان", "شیراز", "مشهد", "تبریز", "رشت", "یزد", "کرمان", "همدان", "کرمانشاه", "اردبیل", "ارومیه", "سنندج", "اهواز", "بندرعباس", "بوشهر", "ساری", "گرگان", "قزوین", "زنجان", "قم", "کرج", "اراک", "خرم\u200Cآباد", "ایلام", "شهرکرد", "یاسوج", "سمنان", "بجنورد", "بیرجند", "زاهدان", "کیش", "قشم" };
    public static readonly string[] Names = { "رستم", "سهراب", "زال", "رودابه", "تهمینه", "گردآفرید", "سیاوش", "فرنگیس", "کیخسرو", "اسفندیار", "بیژن", "منیژه", "فریدون", "کاوه", "ایرج", "منوچهر", "گیو", "گودرز", "سام", "جمشید", "فرود", "جریره", "سیندخت", "پشوتن" };
    public static readonly string[] Pieces = { "car", "hat", "ship", "boot", "cat", "robot" };
    /// <summary>The seven chat stickers' phrases, as the client's chat menu shows them.</summary>
    public static readonly string[] Phrases = { "معامله کنیم؟", "قبوله!", "نه، مرسی", "سریع\u200Cتر!", "تازه\u200Cکاری؟", "حیف شد…", "عصبانی\u200Cام!" };
    public static readonly Card[] Cards = {
        new("در بازار تجریش صنایع\u200Cدستی فروختید؛ ۵۰ اعتبار گرفتید.", 50),
        new("جریمه پارک دوبل در خیابان ولیعصر: ۳۰ اعتبار.", -30),
        new("جایزه جشنواره فیلم فجر: ۱۰۰ اعتبار.", 100),
        new("تعمیر کولر پیش از تابستان: ۵۰ اعتبار.", -50),
        new("عیدی نوروز از بزرگ خانواده: ۲۰ اعتبار.", 20),
        new("کارت آزادی از زندان؛ نگهش دارید.", 0, true),
        new("بلیت مترو برای سفرهای این ماه: ۱۵ اعتبار.", -15),
        new("سود سپرده بانکی: ۴۰ اعتبار.", 40) };

    public static JsonArray BoardJson() => new(Board.Select(t => (JsonNode)new JsonObject
    {
        ["index"] = t.Index, ["name"] = t.Name, ["kind"] = t.Kind, ["color"] = t.Color, ["price"] = t.Price, ["rent"] = t.Rent, ["group"] = t.Group,
    }).ToArray());

    public static JsonObject Help() => new()
    {
        ["slides"] = new JsonArray(new (string Title, string Text, int Art)[] {
            ("تاس و حرکت", "در نوبت خود تاس بریزید؛ مهره به اندازهٔ مجموع دو تاس جلو می\u200Cرود. با جفت دوباره تاس می\u200Cریزید و با عبور از آغاز ۲۰۰ اعتبار می\u200Cگیرید.", 10),
            ("خرید و مزایده", "روی ملک بی\u200Cمالک می\u200Cتوانید آن را بخرید یا به مزایده بگذارید؛ بالاترین پیشنهاد ملک را می\u200Cبرد.", 9),
            ("اجاره و ساخت", "روی ملک دیگران اجاره می\u200Cپردازید. با همهٔ املاک یک رنگ، در نوبت خود یکنواخت خانه و هتل بسازید.", 9),
            ("زندان", "از زندان با جفت، کارت آزادی یا ۵۰ اعتبار وثیقه آزاد می\u200Cشوید.", 6),
            ("سکه\u200Cها", "ورود به بازی عمومی ۱۰ سکه است. هدیهٔ روزانه بگیرید و با ۱۰۰۰ سکه منطقهٔ تازه باز کنید.", 12),
            ("نقشهٔ ایران", "با پیروزی در بازی تک\u200Cنفرهٔ هر شهر، شهر بعدی روی نقشه باز می\u200Cشود.", 14),
        }.Select(s => (JsonNode)new JsonObject { ["title"] = s.Title, ["text"] = s.Text, ["art"] = s.Art }).ToArray()),
    };

    /// <summary>Two tiles with two images each and one with a video; the images are made on request.</summary>
    static readonly (int Tile, string File, int Width, int Height, string Color)[] Media = {
        (1, "shush-1.png", 320, 200, "#8B5A2B"), (1, "shush-2.png", 180, 260, "#C8A165"),
        (27, "milad-1.png", 400, 240, "#2D5FB8"), (27, "milad-2.png", 240, 150, "#F2D633"), (29, "tabiat.mp4", 0, 0, null) };

    public static JsonObject MediaJson()
    {
        var media = new JsonObject();
        foreach (var g in Media.GroupBy(m => m.Tile))
            media[g.Key.ToString()] = new JsonArray(g.Select(m => (JsonNode)new JsonObject { ["kind"] = m.Width > 0 ? "image" : "video", ["url"] = "/media/" + m.File }).ToArray());
        return media;
    }

    public static (byte[] Bytes, string Type)? MediaFile(string file)
    {
        var m = Media.FirstOrDefault(x => x.File == file);
        if (m.File == null) return null;
        // The video is only the opening box of an MP4 file: enough bytes for a player to fetch.
        if (m.Width == 0) return (new byte[] { 0, 0, 0, 24, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0, 0, 2, 0, (byte)'i', (byte)'s', (byte)'o', (byte)'m', (byte)'m', (byte)'p', (byte)'4', (byte)'1' }, "video/mp4");
        return (Png(m.Width, m.Height, Convert.FromHexString(m.Color[1..])), "image/png");
    }

    /// <summary>An RGB PNG: the colour fading to white downwards, with a dark band across the middle third.</summary>
    static byte[] Png(int width, int height, byte[] rgb)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < width; x++)
                    foreach (var c in rgb)
                        z.WriteByte((byte)(x > width / 3 && x < 2 * width / 3 && y > height / 3 && y < 2 * height / 3 ? c / 3 : c + (255 - c) * y / height));
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var block = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length); s.Write(number);
        s.Write(block);
        uint crc = 0xFFFFFFFF;
        foreach (var b in block) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc); s.Write(number);
    }
}
