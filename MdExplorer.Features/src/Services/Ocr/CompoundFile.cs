using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// E-8: lettore di un file composto OLE (CFBF, lo stesso formato del .doc).
/// <para>Solo lettura, solo dei pezzi che servono: header, fat, mini-fat, la directory con i
/// nomi degli stream, e la lettura di uno stream per nome seguendo la catena dei settori.</para>
/// </summary>
public sealed class CompoundFile
{
    /// <summary>
    /// Every loop tests "&lt; EndOfChain", so any value from EndOfChain upward ends a chain. A
    /// FreeSector reached in the middle of a chain is reported as broken instead.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSector = 0xFFFFFFFF;
    private static readonly byte[] Signature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    private readonly byte[] _file;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    /// <summary>
    /// Streams smaller than this size are read from the mini stream. Larger ones are read through
    /// the FAT.
    /// </summary>
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;
    private readonly List<(string Name, uint Start, long Size)> _streams = [];

    /// <summary>Un file è un file composto OLE se inizia dalla sua firma?</summary>
    public static bool LooksLikeOne(byte[] file) =>
        file != null && file.Length >= 512 && Signature.AsSpan().SequenceEqual(file.AsSpan(0, 8));

    public CompoundFile(byte[] file)
    {
        if (!LooksLikeOne(file))
            throw new InvalidDataException("non è un file composto OLE (manca la firma)");
        _file = file;
        // The header stores sizes as powers of two: shift 9 gives 512 and shift 12 gives 4096.
        _sectorSize = 1 << BitConverter.ToUInt16(file, 30);
        _miniSectorSize = 1 << BitConverter.ToUInt16(file, 32);
        // Only the sector size is checked. The mini sector size is taken as it stands.
        if (_sectorSize != 512 && _sectorSize != 4096)
            throw new InvalidDataException($"settori di {_sectorSize} byte: non previsti");

        // ── header: settori della FAT (109 fissi + la catena DIFAT), e come arrivare alle altre tabelle
        uint directoryStart = BitConverter.ToUInt32(file, 48);
        _miniCutoff = BitConverter.ToUInt32(file, 56);
        uint miniFatStart = BitConverter.ToUInt32(file, 60);
        uint nextDifat = BitConverter.ToUInt32(file, 68);
        var fatSectors = new List<uint>();
        // The header holds the first 109 FAT sector numbers from offset 76. 76 + 109 × 4 = 512,
        // exactly the end of a 512-byte header.
        for (int i = 0; i < 109; i++)
        {
            uint sector = BitConverter.ToUInt32(file, 76 + i * 4);
            if (sector < EndOfChain) fatSectors.Add(sector);
        }
        int intsPerSector = _sectorSize / 4;
        int guardDifat = 0;
        while (nextDifat < EndOfChain)
        {
            int o = Offset(nextDifat);
            // The last entry of each DIFAT sector links to the next one, so only 127 of its 128
            // entries (for 512-byte sectors) are FAT sector numbers.
            for (int i = 0; i < intsPerSector - 1; i++)
            {
                uint sector = BitConverter.ToUInt32(file, o + i * 4);
                if (sector < EndOfChain) fatSectors.Add(sector);
            }
            nextDifat = BitConverter.ToUInt32(file, o + (intsPerSector - 1) * 4);
            // More hops than the file has sectors can only mean the chain loops.
            if (++guardDifat > file.Length / _sectorSize)
                throw new InvalidDataException("la catena DIFAT gira su se stessa");
        }
        // Each FAT sector holds intsPerSector entries, so 3 FAT sectors of 512 bytes give 384
        // entries.
        _fat = new uint[fatSectors.Count * intsPerSector];
        for (int i = 0; i < fatSectors.Count; i++)
        {
            int o = Offset(fatSectors[i]);
            for (int k = 0; k < intsPerSector; k++)
                _fat[i * intsPerSector + k] = BitConverter.ToUInt32(file, o + k * 4);
        }

        // ── la directory: ogni sua voce dice se è la radice (che contiene il mini flusso),
        //    uno stream o uno storage
        byte[] dir = ReadChain(directoryStart, long.MaxValue);
        // root stays EndOfChain when no entry has type 5, and the mini stream is then empty.
        uint root = EndOfChain;
        long rootSize = 0;
        // The directory chain was read with no size limit. It is walked in whole 128-byte entries,
        // and a partial entry at the end is ignored.
        for (int o = 0; o + 128 <= dir.Length; o += 128)
        {
            byte type = dir[o + 66];
            ushort nameLen = BitConverter.ToUInt16(dir, o + 64);
            // nameLen counts bytes of UTF-16 including the terminator. So 2..64 is accepted, and
            // nameLen - 2 drops the terminator.
            if (type == 0 || nameLen < 2 || nameLen > 64) continue;
            string name = Encoding.Unicode.GetString(dir, o, nameLen - 2);
            uint start = BitConverter.ToUInt32(dir, o + 116);
            // With 512-byte sectors only the low 32 bits of the size are read.
            long size = _sectorSize == 512
                ? BitConverter.ToUInt32(dir, o + 120)
                : BitConverter.ToInt64(dir, o + 120);
            // Storage entries are skipped; only the root and plain streams are kept.
            if (type == 5) { root = start; rootSize = size; }                 // radice
            else if (type == 2) _streams.Add((name, start, size));            // stream
        }
        // The root's size trims the mini stream to its declared length.
        _miniStream = root < EndOfChain ? ReadChain(root, rootSize) : [];

        // ── la mini-FAT, per gli stream sotto la soglia
        byte[] miniFatBytes = miniFatStart < EndOfChain ? ReadChain(miniFatStart, long.MaxValue) : [];
        // Trailing bytes that don't make a whole uint are dropped.
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (int i = 0; i < _miniFat.Length; i++)
            _miniFat[i] = BitConverter.ToUInt32(miniFatBytes, i * 4);
    }

    /// <summary>Nomi degli stream del file (senza gli storage).</summary>
    public IEnumerable<string> StreamNames { get { foreach (var s in _streams) yield return s.Name; } }

    /// <summary>Il contenuto dello stream di nome dato, o null se non c'è.</summary>
    public byte[] Stream(string name)
    {
        // The name match ignores case and the first match wins, so a duplicate name is never
        // reached. Returns null when nothing matches.
        foreach (var (sName, start, size) in _streams)
        {
            if (!string.Equals(sName, name, StringComparison.OrdinalIgnoreCase)) continue;
            return size < _miniCutoff ? ReadMiniChain(start, size) : ReadChain(start, size);
        }
        return null;
    }

    // posizione nel file di un settore CFBF (il primo settore è l'header: quindi n+1)
    private int Offset(uint sector)
    {
        // Sector n starts at (n + 1) × size. With 512-byte sectors, sector 0 is at 512 and sector
        // 2 is at 1536.
        long o = (sector + 1L) * _sectorSize;
        // A sector that starts inside the file but runs past its end is accepted. ReadChain copies
        // only the bytes that exist.
        if (o + _sectorSize > _file.Length && o >= _file.Length)
            throw new InvalidDataException($"il settore {sector} sta oltre la fine del file");
        return (int)o;
    }

    // legge una catena di settori nella FAT, finché non ha letto size byte (o è finita)
    private byte[] ReadChain(uint start, long size)
    {
        using var buffer = new MemoryStream();
        long guard = 0;
        uint sector = start;
        // Stops at the end of the chain or once size bytes are in the buffer, whichever comes
        // first.
        while (sector < EndOfChain && buffer.Length < size)
        {
            int o = Offset(sector);
            buffer.Write(_file, o, Math.Min(_sectorSize, _file.Length - o));
            // The bounds check comes before indexing the FAT, so a bad link throws
            // InvalidDataException rather than an index error.
            if (sector >= (uint)_fat.Length) throw new InvalidDataException($"il settore {sector} non è nella tabella dei settori");
            sector = _fat[sector];
            // More steps than FAT entries means the chain loops.
            if (sector == FreeSector || ++guard > _fat.Length) throw new InvalidDataException("una catena di settori è rotta");
        }
        return Cut(buffer.ToArray(), size);
    }

    // come ReadChain ma nella mini-FAT e nel mini-flusso
    private byte[] ReadMiniChain(uint start, long size)
    {
        using var buffer = new MemoryStream();
        long guard = 0;
        uint mini = start;
        while (mini < EndOfChain && buffer.Length < size)
        {
            // Mini sectors are offsets into the mini stream: with 64-byte mini sectors, mini
            // sector 3 starts at 192.
            long o = (long)mini * _miniSectorSize;
            if (o + _miniSectorSize > _miniStream.Length || mini >= (uint)_miniFat.Length)
                throw new InvalidDataException($"il mini settore {mini} sta fuori dal mini flusso");
            buffer.Write(_miniStream, (int)o, _miniSectorSize);
            mini = _miniFat[mini];
            if (mini == FreeSector || ++guard > _miniFat.Length) throw new InvalidDataException("una catena di mini settori è rotta");
        }
        return Cut(buffer.ToArray(), size);
    }

    /// <summary>Ritaglia un flusso alla sua lunghezza reale (l'ultimo settore sovrasta).</summary>
    private static byte[] Cut(byte[] bytes, long size)
    {
        // long.MaxValue keeps the whole chain. A declared size larger than the data read throws,
        // and a smaller one trims the last sector.
        if (size == long.MaxValue || size >= bytes.Length)
        {
            if (size != long.MaxValue && size > bytes.Length)
                throw new InvalidDataException($"il flusso dichiara {size} byte ma ne ha {bytes.Length}");
            return bytes;
        }
        var cut = new byte[size];
        Array.Copy(bytes, cut, size);
        return cut;
    }
}
