/*
 * Two immutable option/value pairs for transcoding, one for video and one for audio. Each pairs an
 * enum option with a string value, and neither checks the value against the option.
 */
namespace GartaZo
{
    public class VideoTranscodingOptions
    {
        private VideoTranscodingOptionList option;
        private string value;

        public VideoTranscodingOptionList VideoTranscodingOptionList { get { return option; } }
        /// <summary>
        /// The value stays as text and is passed on unchanged. Nothing here parses it.
        /// </summary>
        public string Value { get { return value; } }

        public VideoTranscodingOptions(VideoTranscodingOptionList videoTranscodingOptionList, string value)
        {
            option = videoTranscodingOptionList;
            this.value = value;
        }
    }

    /// <summary>
    /// Same shape as VideoTranscodingOptions, but keyed by AudioTranscodingOptionList.
    /// </summary>
    public class AudioTranscodingOptions
    {
        private AudioTranscodingOptionList option;
        private string value;

        public AudioTranscodingOptionList AudioTranscodingOptionList { get { return option; } }
        public string Value { get { return value; } }

        public AudioTranscodingOptions(AudioTranscodingOptionList audioTranscodingOptionList, string value)
        {
            option = audioTranscodingOptionList;
            this.value = value;
        }
    }
}
