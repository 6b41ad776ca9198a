using System.Runtime.Serialization;

namespace user
{
    // バージョン確認（JSON）での戻値
    // Result が成功した時には JsonUpdateCheckResult を返す
    [DataContract(Namespace = "")]
    public class JsonUpdateCheckResult : UpdateCheckResult
    {
    }

}
