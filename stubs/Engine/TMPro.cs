// Stand-in of TextMeshPro (TMPro), which is not served here: a font asset and its source font.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        public UnityEngine.Font sourceFontFile { get; set; }
    }
}
