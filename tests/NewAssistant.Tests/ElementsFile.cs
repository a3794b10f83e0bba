/*
 * Builds an elements.data file under a temporary game root. Records are grouped by section number,
 * and each record is a fixed-length byte array that starts with its id and holds fields at given
 * offsets. Write emits a header and then, for every section from 0 to 430, a record count followed
 * by an id and length index, the total size and the bit-compressed records. Sample puts one such
 * root together and returns its path.
 */
using System.Text;

namespace NewAssistant.Tests;

/// <summary>Writes a small elements.data: the versioned header, sections, and records in the file's bit compression.</summary>
internal sealed class ElementsFile
{
    /// <summary>
    /// Write looks sections up by number from 0 to 430, so records added under a higher section
    /// number are never written. Duplicate ids are not checked.
    /// </summary>
    private readonly SortedDictionary<int, List<(uint Id, byte[] Record)>> sections = [];

    internal ElementsFile Add(int section, uint id, byte[] record)
    {
        if (!sections.TryGetValue(section, out var list)) sections[section] = list = [];
        list.Add((id, record));
        return this;
    }

    /// <summary>A record of the given length starting with its id, with UTF-16 text and ints placed at offsets.</summary>
    internal static byte[] Record(int length, uint id, params (int Offset, object Value)[] fields)
    {
        var record = new byte[length];
        BitConverter.GetBytes(id).CopyTo(record, 0);
        foreach (var (offset, value) in fields)
            (value is string text ? Encoding.Unicode.GetBytes(text) : BitConverter.GetBytes((int)value)).CopyTo(record, offset);
        return record;
    }

    internal void Write(string root)
    {
        var path = Path.Combine(root, "element", "data", "elements.data");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(0x30000276u); writer.Write(0u); writer.Write(0u);
        writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write(0u);
        for (int section = 0; section <= 430; section++)
        {
            var records = sections.TryGetValue(section, out var found) ? found : [];
            // Every section writes its count, even when it is zero, so the sections are read
            // strictly in order.
            writer.Write(records.Count);
            if (records.Count == 0) continue;
            var packed = records.Select(r => Compress(r.Record)).ToList();
            for (int i = 0; i < records.Count; i++) { writer.Write(records[i].Id); writer.Write((ushort)packed[i].Length); }
            writer.Write((uint)packed.Sum(p => p.Length));
            foreach (var p in packed) writer.Write(p);
        }
    }

    /// <summary>Literals, and runs of a repeated byte as back-references of distance 1.</summary>
    internal static byte[] Compress(byte[] data)
    {
        var bits = new List<bool>();
        void Put(int value, int count) { for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); }
        for (int i = 0; i < data.Length;)
        {
            int run = 0;
            while (i > 0 && i + run < data.Length && data[i + run] == data[i - 1] && run < 15) run++;
            // Example: for five 0x41 bytes, the first is an 8-bit literal. At i = 1 the run is 4,
            // which becomes prefix 1111, distance 1 in 6 bits, marker 10 and length 0 in 2 bits.
            // The five bytes take 8 + 14 = 22 bits, which is 3 bytes.
            if (run >= 8) { Put(0b1111, 4); Put(1, 6); Put(0b110, 3); Put(run - 8, 3); i += run; continue; }
            if (run >= 4) { Put(0b1111, 4); Put(1, 6); Put(0b10, 2); Put(run - 4, 2); i += run; continue; }
            if (run == 3) { Put(0b1111, 4); Put(1, 6); Put(0, 1); i += 3; continue; }
            // Runs of 1 or 2 fall through to literals. A byte below 0x80 takes 8 bits and so
            // begins with 0. A higher byte takes prefix 10 and its low 7 bits.
            if (data[i] < 0x80) Put(data[i], 8); else { Put(0b10, 2); Put(data[i] & 0x7F, 7); }
            i++;
        }
        var bytes = new byte[(bits.Count + 7) / 8];
        // Bits are packed most significant first, and unused bits of the last byte stay zero.
        for (int i = 0; i < bits.Count; i++) if (bits[i]) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }

    /// <summary>A game root with a sword, a soul stone, a monster, an NPC, two engrave attributes (one a float of -0) and one engrave recipe.</summary>
    internal static string Sample()
    {
        var root = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
        new ElementsFile()
            .Add(0, 5, Record(84, 5, (4, "攻击"), (72, 50)))
            .Add(0, 6, Record(84, 6, (4, "防御"), (72, BitConverter.ToInt32(BitConverter.GetBytes(-0f), 0))))
            .Add(3, 1001, Record(624, 1001, (12, "青铜剑"), (620, 30)))
            .Add(35, 2001, Record(72, 2001, (8, "红魂石")))
            .Add(38, 501, Record(140, 501, (8, "野狼")))
            .Add(57, 601, Record(752, 601, (4, "药店老板")))
            .Add(140, 7001, Record(312, 7001, (12, "利刃雕刻"), (208, 1), (212, 10), (216, 100), (220, 20), (224, 3001), (228, 2), (304, 5)))
            .Write(root);
        return root;
    }
}
