// Written from their callers in this SDK: these enums were not in the repository. Only the members
// the code names are listed.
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
