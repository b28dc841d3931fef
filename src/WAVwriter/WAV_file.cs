/*
 * Builds a PCM WAV file on a stream the caller supplies, in three steps. WriteMetaData writes the
 * RIFF, fmt and data headers with placeholder sizes and records where each one starts.
 * AddDataChunk appends raw audio bytes and keeps a running sample count. CompleteMetadataAndClose
 * works out the real sizes, overwrites the RIFF and data headers in place, and closes the stream.
 * Each chunk class holds its own fields and writes them through the shared BinaryWriter, and
 * WAV_file_creation opens a numbered temp file and wraps it with the default format.
 */
using System;
using System.Linq;
using System.IO;

namespace WAVwriter
{
    public class WAV_HeaderChunk
    {
        // Members
        string m_sChunkID_hdr; // "RIFF"
        uint   m_u32ChunkSize; // 4 bytes - length of chunk overall file length - 8 
        string m_sWaveID;      // "WAVE"

        public WAV_HeaderChunk()
        {
            m_sChunkID_hdr = "RIFF";
            m_u32ChunkSize = 0; // 4 bytes - unknown at this point
            m_sWaveID = "WAVE";
        }

        /// <summary>
        /// The RIFF size leaves out the 8 bytes of the "RIFF" id and the size field itself, so a
        /// 1044-byte file stores 1036.
        /// </summary>
        public void SetChunkSize( long lFileLength )
        {
            m_u32ChunkSize = (uint) ( lFileLength - 8 );
        }

        /// <summary>
        /// Writes 12 bytes. The ids are ASCII, so BinaryWriter's default UTF-8 encoding writes one
        /// byte per char.
        /// </summary>
        public void Write_WAV_HeaderChunk( BinaryWriter writer )
        {
            writer.Write( m_sChunkID_hdr.ToCharArray() );
            writer.Write( m_u32ChunkSize );
            writer.Write( m_sWaveID.ToCharArray() );
        }
    }

    public class WAV_FormatChunk
    {
        // Members
        string m_sChunkID_fmt;     // "fmt "
        uint   m_u32ChunkSize;     // 4 bytes - length of this chunk minus 8 (e.g. 16)
        ushort m_u16FormatTag;     // 2 bytes - PCM = 1
        ushort m_u16NumOfChannels; // 2 bytes - NumOfChannels
        uint   m_u32SamplesPerSec; // 4 bytes - Sample Rate
        ushort m_u16BitsPerSample; // 2 bytes - Bits per sample (sample resolution)
        ushort m_u16BytesPerSample;// 2 bytes - Bytes per sample (for NumOfChannels=1) -derived from m_u16BitsPerSample
        uint   m_u32AvgBytesPerSec;// 4 bytes - Bytes per sample * Sample rate (for NumOfChannels=1)
        ushort m_u16BlockAlign;    // 2 bytes - (for channels=1: if(bitspersample==8):1 else:2)

        public WAV_FormatChunk(
            ushort u16NumOfChannels,
            uint   u32SamplesPerSec,
            ushort u16BitsPerSample )
        {
            m_sChunkID_fmt = "fmt ";
            m_u32ChunkSize = 16;
            m_u16FormatTag = 1;
            m_u16NumOfChannels = u16NumOfChannels;
            m_u32SamplesPerSec = u32SamplesPerSec;
            m_u16BitsPerSample = u16BitsPerSample;
            // Integer division, so 16 bits gives 2 bytes and 8 bits gives 1.
            m_u16BytesPerSample = (ushort) ( u16BitsPerSample / 8 );
            // With the defaults (1 channel, 2 bytes, 22050 Hz) this gives a block align of 2 and
            // 44100 bytes per second, while stereo would give 4 and 88200.
            m_u16BlockAlign = (ushort) ( u16NumOfChannels * m_u16BytesPerSample );
            m_u32AvgBytesPerSec = u32SamplesPerSec * m_u16BlockAlign;
        }

        public ushort BytesPerSample {
            get {
                return m_u16BytesPerSample;
            }
        }

        /// <summary>
        /// Fields go out in the on-disk fmt order (tag, channels, rate, byte rate, block align,
        /// bits), 8 + 16 = 24 bytes in all. BytesPerSample is kept only for counting and is not
        /// written.
        /// </summary>
        public void Write_WAV_FormatChunk( BinaryWriter writer )
        {
            writer.Write( m_sChunkID_fmt.ToCharArray() );
            writer.Write( m_u32ChunkSize );
            writer.Write( m_u16FormatTag );
            writer.Write( m_u16NumOfChannels );
            writer.Write( m_u32SamplesPerSec );
            writer.Write( m_u32AvgBytesPerSec );
            writer.Write( m_u16BlockAlign );
            writer.Write( m_u16BitsPerSample );

        }
    }

    // Writes the 'DATA' chunk of the WAV file - 
    // + the WriteDataChunkSample() method to add an audio buffer (blocksample) to the 'data' chunk.
    //
    public class WAV_DataChunkHeader
    {
        // Members
        string m_sChunkID_data;  // "data"
        uint   m_u32ChunkSize;   // Length of chunk = num_samples * sizeof(sample) (so in bytes) - except for last blocksample which may be smaller.
        ushort m_u16BitsPerSample; // => sizeof(sample) (so in bytes) = m_u16BitsPerSample/8

        public WAV_DataChunkHeader( ushort u16BitsPerSample )
        {
            m_sChunkID_data = "data";
            m_u32ChunkSize = 0; // unknown at this point
            m_u16BitsPerSample = u16BitsPerSample;
        }

        /// <summary>
        /// The byte count is samples × (bits / 8), so 500 samples at 16 bits stores 1000.
        /// </summary>
        public void SetChunkSize( ulong ulTotalNumOfAudioSamples )
        {
            m_u32ChunkSize = (uint) ( (long) ulTotalNumOfAudioSamples * ( m_u16BitsPerSample / 8 ) );
        }

        public void Write_WAV_DataChunkHeader( BinaryWriter writer )
        {
            writer.Write( m_sChunkID_data.ToCharArray() );
            writer.Write( m_u32ChunkSize );
        }
    }

    /// <summary>
    /// Takes an already-open stream and closes it in CompleteMetadataAndClose, so the stream
    /// belongs to this object once it is passed in.
    /// </summary>
    public class WAV_file
    {
        // Members
        string m_sWAVfilePath; // Path to write file in.
        private WAV_HeaderChunk   m_wavHdr;
        private WAV_FormatChunk   m_wavFrmt;
        private WAV_DataChunkHeader m_wavDataHdr;
        private FileStream        m_fileStream;
        private BinaryWriter      m_writer;
        /// <summary>
        /// Offsets stay at -1 until WriteMetaData records them.
        /// </summary>
        private long m_lHdrOffset;
        private long m_lFrmtOffset;
        private long m_lDataHdrOffset;
        private long m_lDataOffset;
        private UInt64 m_ulTotalSamplesAdded;
        
        public WAV_file( string      sWAVfilePath,
                         FileStream  fileStream,
                         UInt16      u16Channels = 1,
                         UInt32      u32SamplesPerSec = 22050,
                         UInt16      u16BitsPerSample = 16 )
        {
            m_sWAVfilePath = sWAVfilePath;
            m_wavHdr = new WAV_HeaderChunk();
            m_wavFrmt = new WAV_FormatChunk( u16Channels, u32SamplesPerSec, u16BitsPerSample );
            
            m_wavDataHdr = new WAV_DataChunkHeader( u16BitsPerSample );
            m_fileStream = fileStream;
            // The writer writes at the stream's current position, so the stream should start empty
            // and positioned at 0 for the recorded offsets to match.
            m_writer = new BinaryWriter( m_fileStream );
            m_lHdrOffset = -1;
            m_lFrmtOffset = -1;
            m_lDataHdrOffset = -1;
            m_lDataOffset = -1;
            m_ulTotalSamplesAdded = 0;
        }

        public string FilePath {
            get {
                return m_sWAVfilePath;
            }
        }

        public UInt64 TotalSamplesAdded {
            get{
                return m_ulTotalSamplesAdded;
            }
        }

        /// <summary>
        /// Call this once, before any AddDataChunk. Offsets are read from the stream length after
        /// each chunk, so with the defaults the header is at 0, fmt at 12, the data header at 36
        /// and the audio at 44.
        /// </summary>
        public void WriteMetaData()
        {
            m_lHdrOffset = 0;
            m_wavHdr.Write_WAV_HeaderChunk( m_writer );
            m_lFrmtOffset = m_writer.BaseStream.Length;
            m_wavFrmt.Write_WAV_FormatChunk( m_writer );
            m_lDataHdrOffset = m_writer.BaseStream.Length;
            m_wavDataHdr.Write_WAV_DataChunkHeader( m_writer );
            m_lDataOffset = m_writer.BaseStream.Length;
        }

        /// <summary>
        /// The sample count uses integer division by bytes per sample, so 1001 bytes of 16-bit
        /// audio counts 500. With stereo, each channel's sample is counted separately, and
        /// SetChunkSize multiplies back by bits / 8, so the data size still comes out in bytes.
        /// </summary>
        public void AddDataChunk( byte[] audioSampleData )
        {
            m_writer.Write( audioSampleData );
            UInt64 ulNumOfSamplesAdded = (UInt64) ( audioSampleData.Length / m_wavFrmt.BytesPerSample );
            m_ulTotalSamplesAdded += ulNumOfSamplesAdded;
        }

        // Update metadata in WAV file then close it.
        public void CompleteMetadataAndClose()
        {
            // Update header metadata -
            long lFileLength = m_writer.BaseStream.Length;
            // The RIFF size comes from the real stream length, while the data size comes from the
            // sample count.
            m_wavHdr.SetChunkSize( lFileLength );
            m_wavDataHdr.SetChunkSize( m_ulTotalSamplesAdded );
            // Rewrite headers at their respective offsets
            m_writer.Seek( (int) m_lHdrOffset, System.IO.SeekOrigin.Begin );
            m_wavHdr.Write_WAV_HeaderChunk( m_writer );
            m_writer.Seek( (int) m_lDataHdrOffset, System.IO.SeekOrigin.Begin );
            m_wavDataHdr.Write_WAV_DataChunkHeader( m_writer );

            // Close writer and file stream.
            m_writer.Close();
            m_fileStream.Close();
        }
    }

    // This class provides static methods for generating instances of the WAV_file class which can be used to write
    // an attached wav file to requested location.
    public static class WAV_file_creation
    {
        /// <summary>
        /// The counter is passed by ref and incremented before use, so the caller's value carries
        /// across calls and a counter of 0 produces the name ending in _1. FileMode.Create
        /// overwrites any existing file with that name, and the caller must still call
        /// WriteMetaData, then CompleteMetadataAndClose.
        /// </summary>
        public static WAV_file CreateTEMP_WAV_file( ref uint uFileNameCntr )
        {
            uFileNameCntr++;
            string sFileName = String.Format( "{0}DNSspserver_WAV_{1}.wav", Path.GetTempPath(), uFileNameCntr );
            FileStream fileStream = new FileStream( sFileName, FileMode.Create );
            WAV_file newWavFile = new WAV_file( sFileName, fileStream );
            return newWavFile;
        }

    }
}
