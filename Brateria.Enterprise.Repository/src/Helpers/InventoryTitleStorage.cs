/*
 * Makes titles that contain NUL storable in PostgreSQL text and restores them. The value is
 * rewritten as a fixed prefix followed by four hex digits for each UTF-16 code unit, in
 * little-endian order. Decode reverses a stored string, and OpenReader does the same on a stream.
 */
using System.Buffers.Binary;

namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>PostgreSQL text rejects NUL, so such titles are stored as hex-encoded UTF-16LE behind a prefix.
/// Decode and OpenReader restore them exactly.</summary>
public static class InventoryTitleStorage
{
    public const string Prefix="~brateria-title-utf16-v1~";
    public static string Encode(string value)
    {
        // A plain title that already begins with the prefix is encoded as well, so Decode cannot
        // misread it. For example, "A\0" becomes Prefix+"41000000".
        if(!value.Contains('\0')&&!value.StartsWith(Prefix,StringComparison.Ordinal))return value;
        // checked raises OverflowException instead of allocating a wrapped size for huge strings.
        var bytes=new byte[checked(value.Length*2)];
        for(var i=0;i<value.Length;i++)BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i*2),value[i]);
        return Prefix+Convert.ToHexString(bytes);
    }
    public static string Decode(string value)
    {
        if(!value.StartsWith(Prefix,StringComparison.Ordinal))return value;
        var bytes=Convert.FromHexString(value[Prefix.Length..]);
        if(bytes.Length%2!=0)throw new FormatException("Invalid encoded Inventory title.");
        var chars=new char[bytes.Length/2];
        // Working one code unit at a time keeps lone surrogates intact.
        for(var i=0;i<chars.Length;i++)chars[i]=(char)BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(i*2));
        return new string(chars);
    }
    public static TextReader OpenReader(TextReader source)=>new TitleReader(source);
    private sealed class TitleReader(TextReader source):TextReader
    {
        private string?prefix;private int position;private bool encoded;
        public override async ValueTask<int> ReadBlockAsync(Memory<char> buffer,CancellationToken cancellationToken=default)
        {
            int total=0;
            for(int read;total<buffer.Length&&(read=await ReadAsync(buffer[total..],cancellationToken))>0;)
                total+=read;
            return total;
        }
        public override Task<int> ReadAsync(char[] buffer,int index,int count)=>
            ReadAsync(buffer.AsMemory(index,count)).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<char> buffer,CancellationToken cancellationToken=default)
        {
            // The first read takes up to Prefix.Length chars. If they equal Prefix, the reader
            // switches to hex mode; otherwise those chars are kept and replayed ahead of the
            // pass-through.
            if(prefix is null){var first=new char[Prefix.Length];int r=await source.ReadBlockAsync(first,cancellationToken);prefix=new string(first,0,r);encoded=prefix==Prefix;if(encoded)prefix="";}
            int written=0;while(position<prefix.Length&&written<buffer.Length)buffer.Span[written++]=prefix[position++];
            if(!encoded)return written+await source.ReadAsync(buffer[written..],cancellationToken);
            var hex=new char[4];while(written<buffer.Length)
            {
                // Each group of four hex digits yields one char; a clean end gives 0, and a
                // partial group is rejected.
                int h=await source.ReadBlockAsync(hex,cancellationToken);if(h is 0)break;if(h is not 4)throw new FormatException("Truncated encoded Inventory title.");
                var b=Convert.FromHexString(new string(hex));buffer.Span[written++]=(char)BinaryPrimitives.ReadUInt16LittleEndian(b);
            }
            return written;
        }
        protected override void Dispose(bool disposing)
        {
            if(disposing)
                source.Dispose();
            base.Dispose(disposing);
        }
    }
}
