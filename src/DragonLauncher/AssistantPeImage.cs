/*
 * Parses a 64-bit PE image held in a byte array. The constructor validates the DOS and NT headers,
 * records the preferred image base and the export directory location, and builds the section list.
 * The section list drives every later lookup: converting between file offsets and RVAs, finding a
 * section by name, and resolving a named export. Later calls read the stored array directly.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DragonLauncher;

// Static view over the game executable headers and export directory.
internal sealed class AssistantPeImage
{
    private readonly byte[] image;
    private readonly uint exportTableRva;
    private readonly uint exportTableSize;
    private readonly List<AssistantPeSection> sections = new();
    /// <summary>
    /// This is the preferred base from the optional header, which can differ from where the module
    /// is actually loaded.
    /// </summary>
    internal readonly ulong ImageBase;

    internal AssistantPeImage(byte[] image)
    {
        if (image == null || image.Length < 512 || image[0] != 'M' || image[1] != 'Z')
        {
            throw new InvalidDataException("遊戲主程式不是有效的 PE 檔案。");
        }
        // The DOS header field at offset 0x3C gives the offset of the NT headers, which must start
        // with the PE signature.
        int pe = BitConverter.ToInt32(image, 60);
        if (pe < 0 || pe + 24 > image.Length || BitConverter.ToUInt32(image, pe) != 0x00004550)
        {
            throw new InvalidDataException("遊戲主程式 PE 標頭不完整。");
        }
        // The COFF header stores the section count at +6 and the optional header size at +20, and
        // the optional header begins right after it at +24.
        int sectionCount = BitConverter.ToUInt16(image, pe + 6);
        int optionalSize = BitConverter.ToUInt16(image, pe + 20);
        int optional = pe + 24;
        // 0x20B is the PE32+ magic, so 32-bit images are rejected.
        if (optional + optionalSize > image.Length || BitConverter.ToUInt16(image, optional) != 0x20B)
        {
            throw new InvalidDataException("角色輔助僅支援 64 位遊戲主程式。");
        }
        this.image = image;
        ImageBase = BitConverter.ToUInt64(image, optional + 24);
        // Export data directory entry 0 sits at +112 in PE32+. When the optional header is too
        // short, both fields stay zero and FindExportRva refuses.
        if (optionalSize >= 120)
        {
            exportTableRva = BitConverter.ToUInt32(image, optional + 112);
            exportTableSize = BitConverter.ToUInt32(image, optional + 116);
        }
        int table = optional + optionalSize;
        for (int index = 0; index < sectionCount; index++)
        {
            // Section headers are 40 bytes each, and their names are up to 8 bytes, padded with
            // NUL.
            int entry = table + index * 40;
            if (entry < 0 || entry + 40 > image.Length)
            {
                throw new InvalidDataException("遊戲主程式區段表不完整。");
            }
            int end = 0;
            while (end < 8 && image[entry + end] != 0) end++;
            sections.Add(new AssistantPeSection
            {
                Name = System.Text.Encoding.ASCII.GetString(image, entry, end),
                VirtualSize = BitConverter.ToUInt32(image, entry + 8),
                VirtualAddress = BitConverter.ToUInt32(image, entry + 12),
                RawSize = checked((int)BitConverter.ToUInt32(image, entry + 16)),
                RawOffset = checked((int)BitConverter.ToUInt32(image, entry + 20))
            });
        }
    }

    /// <summary>
    /// Returns the first section whose name matches exactly, with case-sensitive comparison.
    /// </summary>
    internal AssistantPeSection FindSection(string name)
    {
        foreach (AssistantPeSection section in sections)
        {
            if (string.Equals(section.Name, name, StringComparison.Ordinal))
            {
                return section;
            }
        }
        throw new InvalidDataException("遊戲主程式缺少 " + name + " 區段。");
    }

    /// <summary>
    /// For a section with RawOffset 0x400 and VirtualAddress 0x1000, file offset 0x450 maps to RVA
    /// 0x1050.
    /// </summary>
    internal uint OffsetToRva(int offset)
    {
        foreach (AssistantPeSection section in sections)
        {
            if (offset >= section.RawOffset && offset < section.RawOffset + section.RawSize)
            {
                return checked(section.VirtualAddress + (uint)(offset - section.RawOffset));
            }
        }
        throw new InvalidDataException("檔案位置不在 PE 區段內。");
    }

    internal int RvaToOffset(uint rva)
    {
        foreach (AssistantPeSection section in sections)
        {
            // Uses the larger of the virtual and raw sizes, so an RVA past the raw data still
            // yields an offset. Callers compare that offset against image.Length before reading.
            uint span = Math.Max(section.VirtualSize, (uint)section.RawSize);
            if (rva >= section.VirtualAddress && rva < section.VirtualAddress + span)
            {
                return checked(section.RawOffset + (int)(rva - section.VirtualAddress));
            }
        }
        throw new InvalidDataException("RVA 不在 PE 區段內。");
    }

    // Reads the IMAGE_EXPORT_DIRECTORY of the already bounds-checked image and
    // returns the RVA of one named, non-forwarded export.
    internal uint FindExportRva(string exportName)
    {
        if (string.IsNullOrEmpty(exportName) || exportTableRva == 0)
        {
            throw new InvalidDataException("模組沒有可用的匯出表。");
        }
        int table = RvaToOffset(exportTableRva);
        if (table < 0 || table + 40 > image.Length)
        {
            throw new InvalidDataException("模組匯出表不完整。");
        }
        // These are the standard export-directory fields: the function count at +20 and the name
        // count at +24, followed by the RVAs of the address, name and ordinal tables at +28, +32
        // and +36.
        uint functions = BitConverter.ToUInt32(image, table + 20);
        uint names = BitConverter.ToUInt32(image, table + 24);
        if (functions == 0 || names == 0 || names > 100000)
        {
            throw new InvalidDataException("模組匯出表數量異常。");
        }
        int functionTable = RvaToOffset(BitConverter.ToUInt32(image, table + 28));
        int nameTable = RvaToOffset(BitConverter.ToUInt32(image, table + 32));
        int ordinalTable = RvaToOffset(BitConverter.ToUInt32(image, table + 36));
        // A linear search through the name table. It stops silently when an entry would fall past
        // the end of the image.
        for (uint index = 0; index < names; index++)
        {
            int nameEntry = checked(nameTable + (int)(index * 4));
            int ordinalEntry = checked(ordinalTable + (int)(index * 2));
            if (nameEntry + 4 > image.Length || ordinalEntry + 2 > image.Length)
            {
                break;
            }
            int nameOffset = RvaToOffset(BitConverter.ToUInt32(image, nameEntry));
            if (!string.Equals(ReadAsciiZ(nameOffset), exportName, StringComparison.Ordinal))
            {
                continue;
            }
            // Name ordinals index the function table directly, with no ordinal base subtracted.
            uint ordinal = BitConverter.ToUInt16(image, ordinalEntry);
            if (ordinal >= functions)
            {
                throw new InvalidDataException("模組匯出序號異常。");
            }
            int functionEntry = checked(functionTable + (int)(ordinal * 4));
            if (functionEntry + 4 > image.Length)
            {
                throw new InvalidDataException("模組匯出函式表不完整。");
            }
            uint address = BitConverter.ToUInt32(image, functionEntry);
            // An address inside the export directory's own range points to a forwarder string, not
            // to code.
            if (address >= exportTableRva && address < exportTableRva + exportTableSize)
            {
                throw new InvalidDataException("技能名稱函式是轉送匯出，暫不支援。");
            }
            return address;
        }
        throw new InvalidDataException("找不到技能名稱函式。");
    }

    /// <summary>
    /// Requires a terminating NUL within 1024 bytes and before the end of the array.
    /// </summary>
    private string ReadAsciiZ(int offset)
    {
        if (offset < 0 || offset >= image.Length) throw new InvalidDataException("模組匯出名稱位置無效。");
        int end = offset;
        while (end < image.Length && image[end] != 0 && end - offset < 1024) end++;
        if (end >= image.Length || end - offset >= 1024) throw new InvalidDataException("模組匯出名稱格式異常。");
        return System.Text.Encoding.ASCII.GetString(image, offset, end - offset);
    }
}
