// Enums of the SDK's calls. Only the members the code names are listed.
namespace GartaZo
{
    public enum FolderSortCode { Name }

    public enum Countries { }

    public enum EmailFormat { }

    public enum RotateType { }

    public enum FlipType { }

    public enum LimitFeature { }

    public enum VideoTranscodingOptionList { }

    public enum AudioTranscodingOptionList { }
}
