/*
 * Split returns the whole file as one part when it fits the limit. Otherwise it hands WAV files to
 * SplitWave and MP3 files to SplitMp3, both of which yield their parts lazily. SplitWave walks the
 * RIFF chunks to find the format block and the sample data, then writes each slice of whole blocks
 * behind a fresh header. SplitMp3 and LengthMilliseconds skip any ID3 tag and step through frames
 * with FrameLength, whose byte length and sample count keep the running times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WriterApp
{
    /// <summary>
    /// One part ready for upload: Data is a complete file of ContentType, and the two times place
    /// it within the whole recording in milliseconds.
    /// </summary>
    internal sealed class AudioChunk {
        public byte[] Data;
        public string FileName;
        public string ContentType;
        public int StartMilliseconds;
        public int DurationMilliseconds;
    }

    // Speech-to-text servers accept audio only up to a size limit in one request, so a recording longer than that is
    // divided into consecutive parts which are sent one after another and whose answers are joined afterwards. The
    // cut happens between complete MP3 frames or between WAV sample blocks; other audio types are not split.
    internal static class AudioSplitter {
        internal const int MaxBytes=24*1024*1024;

        /// <summary>
        /// Bitrates in kilobits per second, indexed by the header's 4-bit bitrate field;
        /// FrameLength rejects index 0 and index 15.
        /// </summary>
        static readonly int[] mpeg1Rates={0,32,40,48,56,64,80,96,112,128,160,192,224,256,320};
        static readonly int[] mpeg2Rates={0,8,16,24,32,40,48,56,64,80,96,112,128,144,160};
        /// <summary>
        /// Indexed first by the 2-bit version field (0 MPEG-2.5, 1 reserved, 2 MPEG-2, 3 MPEG-1)
        /// and then by the 2-bit sample rate field.
        /// </summary>
        static readonly int[][] sampleRates={
            new[]{11025,12000,8000}, // MPEG-2.5
            null,                    // reserved version number
            new[]{22050,24000,16000},
            new[]{44100,48000,32000}
        };

        internal static IEnumerable<AudioChunk> Split(string path,int maxBytes) {
            string extension=Path.GetExtension(path).ToLowerInvariant();
            string type=extension==".wav"?"audio/wav":"audio/mpeg";
            var fileInfo=new FileInfo(path);
            // A file within the limit is sent whole whatever its extension; it is labelled
            // audio/wav only for .wav and audio/mpeg otherwise.
            if (fileInfo.Length<=maxBytes) return new[]{new AudioChunk{Data=File.ReadAllBytes(path),FileName="audio"+extension,ContentType=type,DurationMilliseconds=LengthMilliseconds(path)}};
            // SplitWave and SplitMp3 are iterators, so the file is not opened, and a damaged file
            // does not throw, until the caller enumerates the parts.
            if (extension==".wav") return SplitWave(path,maxBytes);
            if (extension==".mp3") return SplitMp3(path,maxBytes);
            throw new InvalidDataException(L.T("Podržane su samo datoteke MP3 i WAV.","Podržane su samo datoteke MP3 i WAV.","Only MP3 and WAV files are supported."));
        }

        // How long one MPEG frame is and how many samples it holds; 0 says that the four bytes are no frame
        // at all.
        internal static int FrameLength(byte[] b,int offset,out int samples,out int sampleRate) {
            samples=0; sampleRate=0;
            // The caller must leave at least four bytes from offset, and the first eleven bits
            // must all be set to mark a frame.
            if (b[offset]!=0xFF || (b[offset+1]&0xE0)!=0xE0) return 0;
            // In the header, version 3 is MPEG-1 and a layer value of 1 is Layer III.
            int version=(b[offset+1]>>3)&3, layer=(b[offset+1]>>1)&3, rate=b[offset+2]>>4, rateClass=(b[offset+2]>>2)&3, pad=(b[offset+2]>>1)&1;
            if (version==1 || layer!=1 || rate==0 || rate==15 || rateClass==3) return 0; // Something else than a normal MP3 file is not split by guesswork.
            sampleRate=sampleRates[version][rateClass];
            bool mpeg1=version==3; int kilobits=(mpeg1?mpeg1Rates:mpeg2Rates)[rate]*1000; samples=mpeg1?1152:576;
            // Layer III frames hold 1152 samples in MPEG-1 and 576 otherwise, hence the factor of
            // 144 or 72; 128 kbit/s at 44100 Hz gives 144×128000/44100 = 417 bytes, or 418 with
            // the padding bit.
            return (mpeg1?144:72)*kilobits/sampleRate+pad;
        }

        static AudioChunk Mp3Chunk(byte[] data,int start,int end,double time,double endTime) {
            var part=new byte[end-start]; Buffer.BlockCopy(data,start,part,0,part.Length);
            return new AudioChunk {Data=part,FileName="audio.mp3",ContentType="audio/mpeg",StartMilliseconds=(int)Math.Round(time),DurationMilliseconds=(int)Math.Round(endTime-time)};
        }

        // Length of an audio file in milliseconds. WAV files store their sample rate and data size, so their length
        // is known exactly; MP3 files are read frame by frame. A file that cannot be read yields zero.
        internal static int LengthMilliseconds(string path) {
            try {
                if (string.Equals(Path.GetExtension(path),".wav",StringComparison.OrdinalIgnoreCase)) {
                    using (var stream=File.OpenRead(path)) using (var reader=new BinaryReader(stream)) {
                        // Skips the 12-byte RIFF/WAVE header, then walks the chunks; an odd-sized
                        // chunk is followed by one pad byte, hence size&1.
                        stream.Position=12; int rate=0;
                        while (stream.Position+8<=stream.Length) {
                            string id=Encoding.ASCII.GetString(reader.ReadBytes(4)); long size=reader.ReadUInt32();
                            // Offset 8 of the format block is the byte rate per second, so
                            // 1,764,000 data bytes at 176,400 bytes per second give 10,000 ms.
                            if (id=="fmt ") { byte[] format=reader.ReadBytes((int)size); if (format.Length>=12) rate=BitConverter.ToInt32(format,8); if ((size&1)==1) stream.Position+=1; }
                            else if (id=="data") return rate<=0?0:(int)(Math.Min(size,stream.Length-stream.Position)*1000/rate);
                            else stream.Position+=size+(size&1);
                        }
                        return 0;
                    }
                }
                byte[] b=File.ReadAllBytes(path);
                // Skips an ID3v2 tag, whose size is stored in four bytes of seven bits each and
                // excludes the tag's own 10-byte header.
                int position=b.Length>=10 && b[0]=='I' && b[1]=='D' && b[2]=='3'?10+((b[6]&0x7F)<<21|(b[7]&0x7F)<<14|(b[8]&0x7F)<<7|(b[9]&0x7F)):0;
                double total=0;
                while (position+4<=b.Length) {
                    int samples,rate, length=FrameLength(b,position,out samples,out rate);
                    // A byte that does not start a valid frame is stepped over one at a time until
                    // the next frame is found.
                    if (length<=0) { position++; continue; }
                    total+=samples*1000.0/rate; position+=length;
                }
                return (int)Math.Round(total);
            } catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; }
        }

        static Exception Damaged() { return new InvalidDataException(L.T("Zvučnu datoteku nije moguće podijeliti na dijelove za slanje.","Zvučnu datoteku nije moguće podeliti na delove za slanje.","The audio file could not be divided into parts for sending.")); }

        // Every part gets a copy of the format block, so each part remains a complete WAV file.
        static IEnumerable<AudioChunk> SplitWave(string path,int maxBytes) {
            using (var s=File.OpenRead(path)) using (var r=new BinaryReader(s)) {
                if (Encoding.ASCII.GetString(r.ReadBytes(4))!="RIFF") throw Damaged();
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4))!="WAVE") throw Damaged();
                byte[] format=null; long dataPosition=-1,dataSize=0;
                while (s.Position+8<=s.Length) {
                    string id=Encoding.ASCII.GetString(r.ReadBytes(4)); long size=r.ReadUInt32();
                    if (id=="fmt ") { format=r.ReadBytes((int)size); if ((size&1)==1 && s.Position<s.Length) s.Position+=1; }
                    else if (id=="data") { dataPosition=s.Position; dataSize=Math.Min(size,s.Length-dataPosition); break; }
                    else s.Position+=size+(size&1);
                }
                if (format==null || format.Length<16 || dataPosition<0) throw Damaged();
                // Offset 8 is the byte rate and offset 12 the block size, the bytes of one sample
                // across all channels; a block size of zero is treated as 1.
                int rate=BitConverter.ToInt32(format,8), blockSize=Math.Max(1,(int)BitConverter.ToInt16(format,12));
                if (rate<=0) throw Damaged();
                int head=20+format.Length+8; // RIFF/WAVE/fmt/data headers without the audio samples
                long perChunk=(maxBytes-head)/blockSize*blockSize; // each part holds a whole number of blocks
                // With a 16-byte format block, head is 44, so the 24 MiB limit and 4-byte blocks
                // give 25,165,780 sample bytes per part, which at 176,400 bytes per second is
                // 142,663 ms.
                for (long start=0;start<dataSize;start+=perChunk) {
                    int length=(int)Math.Min(perChunk,dataSize-start);
                    s.Position=dataPosition+start; byte[] part=r.ReadBytes(length);
                    using (var memory=new MemoryStream(head+part.Length)) using (var w=new BinaryWriter(memory)) {
                        // The RIFF size counts everything after its own eight bytes: head minus 8,
                        // plus the samples.
                        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(head-8+part.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(format.Length); w.Write(format);
                        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(part.Length); w.Write(part); w.Flush();
                        yield return new AudioChunk {Data=memory.ToArray(),FileName="audio.wav",ContentType="audio/wav",StartMilliseconds=(int)(start*1000L/rate),DurationMilliseconds=(int)(length*1000L/rate)};
                    }
                }
            }
        }

        // MP3 recordings are cut on a frame boundary, so every part stays a playable file.
        static IEnumerable<AudioChunk> SplitMp3(string path,int maxBytes) {
            byte[] b=File.ReadAllBytes(path);
            int position=0;
            // This is the same ID3 skip as in LengthMilliseconds, plus 10 bytes when the tag's
            // footer flag is set.
            if (b.Length>=10 && b[0]=='I' && b[1]=='D' && b[2]=='3') position=10+((b[6]&0x7F)<<21|(b[7]&0x7F)<<14|(b[8]&0x7F)<<7|(b[9]&0x7F))+((b[5]&0x10)!=0?10:0);
            int start=-1; double time=0,startTime=0;
            bool anyFrame=false; int samples,sampleRate;
            while (position+4<=b.Length) {
                int length=FrameLength(b,position,out samples,out sampleRate);
                if (length<=0) { position++; continue; } // gap between frames, for instance the end of the ID3 block
                anyFrame=true;
                // A part is closed before the frame that would take it over maxBytes. Because of
                // position>start, every part holds at least one frame, so a single oversized frame
                // still forms its own part.
                if (start>=0 && position+length-start>maxBytes && position>start) {
                    yield return Mp3Chunk(b,start,position,startTime,time);
                    start=position; startTime=time;
                }
                // The first valid frame opens the first part, so any bytes before it are left out.
                if (start<0) { start=position; startTime=time; }
                time+=samples*1000.0/sampleRate; position+=length;
            }
            // With no frame found, nothing has been yielded, so the caller gets this error before
            // any part.
            if (!anyFrame) throw Damaged();
            // The last frame may claim more bytes than remain, so the final part ends at the end
            // of the file.
            if (start>=0) yield return Mp3Chunk(b,start,Math.Min(position,b.Length),startTime,time);
        }
    }
}
