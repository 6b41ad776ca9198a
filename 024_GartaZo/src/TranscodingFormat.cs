/*
 * Builds a fixed catalogue of media container formats and offers lookups over it. Each format has
 * a display name, a description, the kinds of media it carries and a file extension. Every
 * instance is created by a static field initializer. The private constructor registers each one in
 * a list that keeps declaration order and in a dictionary keyed by extension. The three static
 * methods only read those two collections, so the catalogue is complete once the type is
 * initialized. Because the constructor fills the registries, both collections must exist before
 * the first format field is initialized.
 */
using System.Collections.Generic;

namespace GartaZo {
    /// <summary>
    /// Media kinds a format can carry. All works as a filter value rather than a kind: no format in
    /// the catalogue lists it, so GetTranscodingFormatsByFileType(FileType.All) returns an empty
    /// array. Session.SearchFileSystem turns All into a null file type instead of sending its name.
    /// </summary>
    public enum FileType { All,Image,Audio,Video };

    /// <summary>
    /// The properties have getters only, and the constructor is private, so the static fields below
    /// are the only instances. A reference comparison therefore identifies a format.
    /// </summary>
    public class TranscodingFormat {

        // Private variables
        private string name;
        private string description;
        /// <summary>
        /// Kinds of media the format carries; several formats list both Audio and Video, in either
        /// order, and that order has no effect on lookups.
        /// </summary>
        private FileType[] fileTypes;
        /// <summary>
        /// Extension without a leading dot, used as the dictionary key; it is stored exactly as
        /// written, including upper-case letters as in MTV and RoQ.
        /// </summary>
        private string extension;

        public string Name {
            get { return name; }
        }

        public string Description {
            get { return description; }
        }

        public FileType[] FileTypes {
            get { return fileTypes; }
        }

        public string Extension {
            get { return extension; }
        }

        /// <summary>
        /// Runs once for each static field below, during type initialization, and adds the new
        /// format to both registries as a side effect.
        /// </summary>
        private TranscodingFormat(string name, string description, FileType[] fileTypes, string extension) {
            this.name = name;
            this.description = description;
            this.fileTypes = fileTypes;
            this.extension = extension;

            // Appending keeps transcodingFormats in the textual order of the field declarations,
            // which is the order GetAllTranscodingFormats and GetTranscodingFormatsByFileType
            // return.
            transcodingFormats.Add(this);
            // Dictionary.Add throws on a key already present. Two formats with the same extension
            // would therefore make type initialization fail, surfacing as a
            // TypeInitializationException on first use of the class. Names and descriptions may
            // repeat: AAC and ADTS share one name.
            searchByExtension.Add(extension, this);
        }


        //////////////////////////

        private static List<TranscodingFormat> transcodingFormats = new List<TranscodingFormat>();
        /// <summary>
        /// Both registries are declared above the format fields because static initializers run in
        /// textual order. If they moved below, the constructor would find them null while the first
        /// format is built. The dictionary uses the default ordinal, case-sensitive string
        /// comparison, so "mtv" does not find MTV.
        /// </summary>
        private static Dictionary<string, TranscodingFormat> searchByExtension = new Dictionary<string, TranscodingFormat>();

        /// <summary>
        /// Each field both names a format and registers it. Adding a format means adding one more
        /// initializer to this list, with an extension not used by any other entry.
        /// </summary>
        public readonly static TranscodingFormat
            THREE_GPP2 = new TranscodingFormat("3gp2 format", "Multimedia over 3G mobile networks with the option for QCELP audio and Movie Fragments.", new [] { FileType.Video }, "3g2"),
            THREE_GPP = new TranscodingFormat("3gp format", "Multimedia over 3G mobile networks", new [] { FileType.Video }, "3gp"),

            FOUR_XM = new TranscodingFormat("4X Technologies format", "Video intended for use in computer and console video games.", new[] { FileType.Video }, "4xm"),

            MTV = new TranscodingFormat("MTV format", "Royalty free video format for inexpensive Chinese MP4 players.", new[] { FileType.Video }, "MTV"),

            ROQ = new TranscodingFormat("Id RoQ format", "Video intended for use in computer and console video games.", new[] { FileType.Video }, "RoQ"),

            AAC = new TranscodingFormat(name: "ADTS AAC", description: "A standardized, lossy compression and encoding scheme for digital audio.", fileTypes: new[] { FileType.Audio }, extension: "aac"),
            AC3 = new TranscodingFormat("Raw ac3", "Dolby Digital audio format", new[] { FileType.Audio }, "ac3"),
            ADTS = new TranscodingFormat("ADTS AAC", "A standardized, lossy compression and encoding scheme for digital audio.", new[] { FileType.Audio }, "adts"),
            AIFF = new TranscodingFormat("Audio IFF", "Apple Computer audio file format.", new[] { FileType.Audio }, "aiff"),
            ALAW = new TranscodingFormat("pcm A law format", "European digital communications systems audio file.", new[] { FileType.Audio }, "alaw"),
            AMR = new TranscodingFormat("3gpp amr file format", "Audio over 3G mobile networks.", new[] { FileType.Audio }, "amr"),


            APC = new TranscodingFormat("CRYO APC format", "Multimedia intended for use in some CRYO video games.", new[] { FileType.Audio, FileType.Video }, "apc"),
            ASF = new TranscodingFormat("ASF format", "The file format used by Windows Media.", new[] { FileType.Audio, FileType.Video }, "asf"),
            ASF_STREAM = new TranscodingFormat("ASF format", "The file format used by Windows Media for streaming.", new[] { FileType.Audio, FileType.Video }, "asf_stream"),
            AU = new TranscodingFormat("SUN AU Format", "Sun Microsystems audio file.", new[] { FileType.Audio }, "au"),
            AVI = new TranscodingFormat("AVI format", "Video for Windows.", new[] { FileType.Video }, "avi"),
            AVS = new TranscodingFormat("AVISynth", "Video intended for use in computer and console video games.", new[] { FileType.Audio }, "avs"),
            BETH_SOFT_VID = new TranscodingFormat("Bethesda Softworks 'Daggerfall' VID format", "Video intended for use in computer and console video games.", new[] { FileType.Video }, "bethsoftvid"),
            C93 = new TranscodingFormat("Interplay C93", "Video intended for use in computer and console video games.", new[] { FileType.Video }, "c93"),

            DAUD = new TranscodingFormat("D-Cinema audio format", "D-Cinema audio format.", new[] { FileType.Audio }, "daud"),
            DSICIN = new TranscodingFormat("Delphine CIN format", "Delphine Software International CIN format", new[] { FileType.Video }, "dsicin"),
            DTS = new TranscodingFormat("Raw dts", "Digital Theater System audio file.", new[] { FileType.Audio }, "dts"),
            DV = new TranscodingFormat("DV video format", "Digital Video format.", new[] { FileType.Video }, "dv"),

            DVD = new TranscodingFormat("MPEG2 PS format (DVD VOB)", "Video ready to burn to DVD", new[] { FileType.Video }, "dvd"),

            DXA = new TranscodingFormat("DXA", "Videos in the Amiga and Macintosh versions of the Feeble Files.", new[] { FileType.Video }, "dxa"),
            EA = new TranscodingFormat("Electronic Arts Multimedia Format", "Video intended for use in some Electronic Arts video games.", new[] { FileType.Video }, "ea"),
            FILM_CPK = new TranscodingFormat("Sega FILM/CPK format", "Video intended for use in some Sega video games.", new[] { FileType.Video }, "film_cpk"),
            FLAC = new TranscodingFormat("Raw flac", "Free lossless audio codec", new[] { FileType.Audio }, "flac"),
            FLIC = new TranscodingFormat("FLI/FLC/FLX animation format", "FLI/FLC/FLX animation format", new[] { FileType.Video }, "flic"),
            FLV = new TranscodingFormat("FLV format", "Flash video format.", new[] { FileType.Video }, "flv"),

            GIF = new TranscodingFormat("GIF Animation", "GIF Animation", new[] { FileType.Image }, "gif"),

            GXF = new TranscodingFormat("GXF format", "GXF format", new[] { FileType.Image }, "gxf"),
            H261 = new TranscodingFormat("Raw h261", "Raw h261", new[] { FileType.Video }, "h261"),
            H263 = new TranscodingFormat("Raw h263", "Raw h263", new[] { FileType.Video }, "h263"),
            H264 = new TranscodingFormat("Raw H264 video format", "Raw H264 video format.", new[] { FileType.Video }, "h264"),

            ID_CIN = new TranscodingFormat("Id CIN format", "Id CIN format.", new[] { FileType.Video }, "idcin"),
            IMAGE2 = new TranscodingFormat("Image2 sequence", "Image2 sequence.", new[] { FileType.Image }, "image2"),
            IMAGE2_PIPE = new TranscodingFormat("Piped image2 sequence", "Piped image2 sequence.", new[] { FileType.Image }, "image2pipe"),
            INGENIENT = new TranscodingFormat("Ingenient MJPEG", "Ingenient MJPEG", new[] { FileType.Video }, "ingenient"),
            IP_MOVIE = new TranscodingFormat("Interplay MVE format", "Interplay MVE format", new[] { FileType.Video }, "ipmovie"),

            M4V = new TranscodingFormat("Raw MPEG4 video format", "Raw MPEG4 video format.", new[] { FileType.Video }, "m4v"),
            MATROSKA = new TranscodingFormat("Matroska file format", "Matroska file format.", new[] { FileType.Video }, "matroska"),
            MJPEG = new TranscodingFormat("MJPEG video", "MJPEG video", new[] { FileType.Video }, "mjpeg"),

            MM = new TranscodingFormat("American Laser Games MM format.", "Multimedia intended for use in some video games.", new[] { FileType.Video }, "mm"),
            MMF = new TranscodingFormat("MMF format", "MMF format.", new[] { FileType.Audio }, "mmf"),
            Mov = new TranscodingFormat("MOV format", "MOV format.", new[] { FileType.Video }, "mov"),

            MP4 = new TranscodingFormat("QuickTime/MPEG4/Motion JPEG 2000 format", "QuickTime/MPEG4/Motion JPEG 2000 format", new[] { FileType.Video, FileType.Audio }, "mp4"),

            M4A = new TranscodingFormat("QuickTime/MPEG4/Motion JPEG 2000 format", "QuickTime/MPEG4/Motion JPEG 2000 format", new[] { FileType.Video, FileType.Audio }, "m4a"),
            MJ2 = new TranscodingFormat("QuickTime/MPEG4/Motion JPEG 2000 format", "QuickTime/MPEG4/Motion JPEG 2000 format", new[] { FileType.Video, FileType.Audio }, "mj2"),

            MP2 = new TranscodingFormat("MPEG audio layer 2", "MPEG audio layer 2", new[] { FileType.Audio }, "mp2"),
            MP3 = new TranscodingFormat("MP3", "MPEG audio layer 3.", new[] { FileType.Audio }, "mp3"),
            MPC = new TranscodingFormat("Musepack", "Musepack audio.", new[] { FileType.Audio }, "mpc"),
            MPEG = new TranscodingFormat("MPEG1 System format", "MPEG1 System format.", new[] { FileType.Audio }, "mpeg"),

            MPEG1Video = new TranscodingFormat("MPEG video", "MPEG video", new[] { FileType.Video }, "mpeg1video"),
            MPEG2Video = new TranscodingFormat("MPEG2 video", "MPEG2 video", new[] { FileType.Video }, "mpeg2video"),

            MPEG_TS = new TranscodingFormat("MPEG2 transport stream format", "MPEG2 transport stream format.", new[] { FileType.Audio }, "mpegts"),
            MPEG_TS_Raw = new TranscodingFormat("MPEG2 raw transport stream format", "MPEG2 raw transport stream format", new[] { FileType.Audio }, "mpegtsraw"),
            MPEG_Video = new TranscodingFormat("MPEG video", "MPEG video", new[] { FileType.Video }, "mpegvideo"),
            MP_Jpeg = new TranscodingFormat("Mime multipart JPEG format", "Mime multipart JPEG format", new[] { FileType.Image }, "mpjpeg"),

            MU_LAW = new TranscodingFormat("PCM mu law format", "PCM mu law format", new[] { FileType.Audio }, "mulaw"),
            MXF = new TranscodingFormat("MXF format", "MXF format", new[] { FileType.Video, FileType.Audio }, "mxf"),
            NSV = new TranscodingFormat("NullSoft Video format", "NullSoft Video format", new[] { FileType.Video }, "nsv"),
            NUT = new TranscodingFormat("Nut format", "Nut format", new[] { FileType.Video }, "nut"),
            NUV = new TranscodingFormat("NuppelVideo format", "NuppelVideo format", new[] { FileType.Video }, "nuv"),
            OGG = new TranscodingFormat("Ogg format", "Ogg format", new[] { FileType.Audio }, "ogg"),
            PSP = new TranscodingFormat("PSP mp4 format", "PSP", new[] { FileType.Audio, FileType.Video }, "psp"),
            PSX_STR = new TranscodingFormat("Sony Playstation STR format", "Sony Playstation STR format", new[] { FileType.Video, FileType.Audio }, "psxstr"),
            RAW_VIDEO = new TranscodingFormat("Raw video format", "Raw video format", new[] { FileType.Video }, "rawvideo"),
            RM = new TranscodingFormat("RM format", "Real Media format.", new[] { FileType.Audio }, "rm"),
            S16BE = new TranscodingFormat("PCM signed 16 bit big endian format", "PCM signed 16 bit big endian format", new[] { FileType.Audio }, "s16be"),
            S16lE = new TranscodingFormat("PCM signed 16 bit little endian format", "PCM signed 16 bit little endian format", new[] { FileType.Audio }, "s16le"),
            S8 = new TranscodingFormat("PCM signed 8 bit format", "PCM signed 8 bit format", new[] { FileType.Audio }, "s8"),
            SHN = new TranscodingFormat("Raw shorten", "Raw shorten", new[] { FileType.Audio }, "shn"),
            SMK = new TranscodingFormat("Smacker Video", "Smacker Video", new[] { FileType.Video }, "smk"),
            SOL = new TranscodingFormat("Sierra SOL Format", "Sierra SOL Format", new[] { FileType.Audio }, "sol"),

            SVCD = new TranscodingFormat("MPEG2 PS format (VOB)", "MPEG2 PS format (VOB)", new[] { FileType.Video }, "svcd"),
            SWF = new TranscodingFormat("Flash format", "Flash format", new[] { FileType.Video, FileType.Audio }, "swf"),
            THP = new TranscodingFormat("THP", "THP", new[] { FileType.Audio }, "thp"),
            TIERTEX_SEQ = new TranscodingFormat("Tiertex Limited SEQ format", "Tiertex Limited SEQ format", new[] { FileType.Video }, "tiertexseq"),
            TTA = new TranscodingFormat("True-audio", "True-audio", new[] { FileType.Audio }, "tta"),
            TXD = new TranscodingFormat("TXD format", "TXD format", new[] { FileType.Video }, "txd"),
            U16BE = new TranscodingFormat("PCM unsigned 16 bit big endian format", "", new[] { FileType.Video, FileType.Audio }, "u16be"),
            U16lE = new TranscodingFormat("PCM unsigned 16 little endian format", "", new[] { FileType.Video, FileType.Audio }, "u16le"),
            U8 = new TranscodingFormat("PCM unsigned 8 bit format", "", new[] { FileType.Video, FileType.Audio }, "u8"),
            VC1 = new TranscodingFormat("Raw vc1", "Raw vc1", new[] { FileType.Video }, "vc1"),
            VCD = new TranscodingFormat("MPEG1 System format (VCD)", "MPEG1 System format (VCD)", new[] { FileType.Video }, "vcd"),
            VMD = new TranscodingFormat("Sierra VMD format", "Sierra VMD format", new[] { FileType.Video, FileType.Audio }, "vmd"),
            VOB = new TranscodingFormat("MPEG2 PS format (VOB)", "MPEG2 PS format (VOB)", new[] { FileType.Audio, FileType.Video }, "vob"),
            VOC = new TranscodingFormat("Creative Voice File format", "Creative Voice File format", new[] { FileType.Audio }, "voc"),
            WAV = new TranscodingFormat("WAV format", "WAV format", new[] { FileType.Audio }, "wav"),
            WC3_MOVIE = new TranscodingFormat("Wing Commander III movie format", "Wing Commander III movie format", new[] { FileType.Video }, "wc3movie"),
            WSAUD = new TranscodingFormat("Westwood Studios audio format", "Westwood Studios audio format", new[] { FileType.Audio }, "wsaud"),
            WSVQA = new TranscodingFormat("Westwood Studios audio format", "Westwood Studios audio format", new[] { FileType.Video }, "wsvqa"),
            WV = new TranscodingFormat("WavPack", "WavPack", new[] { FileType.Audio }, "wv"),

            YUV4_MPEG_PIPE = new TranscodingFormat("YUV4MPEG pipe format", "YUV4MPEG pipe format", new[] { FileType.Video }, "yuv4mpegpipe");



        /// <summary>
        /// Returns a new array copied from the registry, so callers can reorder or clear the result
        /// without changing the catalogue. The order is declaration order, starting with
        /// THREE_GPP2.
        /// </summary>
        public static TranscodingFormat[] GetAllTranscodingFormats() {
            return transcodingFormats.ToArray();
        }

        /// <summary>
        /// Pass ".extension" or "extension" to return the TranscodingFormat
        /// </summary>
        public static TranscodingFormat GetTranscodingFormatsByExtension(string extension) {
            // Strips a single leading dot, so ".mp3" and "mp3" both become "mp3" and find MP3. A
            // lone "." is left unchanged because of the length check, and "..mp3" keeps one dot
            // and is not found. extension[0] is read first, so an empty string throws
            // IndexOutOfRangeException and null throws NullReferenceException before any lookup.
            if (extension[0] == '.' && extension.Length > 1) {
                extension = extension.Substring(1);
            }
            // The indexer throws KeyNotFoundException for an extension that is not registered,
            // rather than returning null. This includes a case mismatch such as "Mp3".
            return searchByExtension[extension];
        }

        /// <summary>
        /// Scans every format in declaration order and collects those whose FileTypes contain the
        /// requested kind; the result is a new array, empty when nothing matches.
        /// </summary>
        public static TranscodingFormat[] GetTranscodingFormatsByFileType(FileType fileType) {
            List<TranscodingFormat> finds = new List<TranscodingFormat>();

            // Iterates the list rather than the dictionary, so the result keeps declaration order.
            foreach (var t in transcodingFormats) {
                foreach (var ft in t.FileTypes) {
                    if (ft == fileType) {
                        finds.Add(t);
                        // Stops checking this format's kinds after the first match, so a format
                        // that listed the same kind twice would still appear once. For
                        // FileType.Audio, APC is added on its first entry and MP4 on its second,
                        // each once.
                        break;
                    }
                }
            }

            // For FileType.Image the result holds GIF, GXF, IMAGE2, IMAGE2_PIPE and MP_Jpeg, in
            // that order.
            return finds.ToArray();
        }

    }
}
