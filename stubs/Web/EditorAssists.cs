// Stand-in for the modelling framework's editor assists (not available here): the tagged values
// the UI code reads from model elements.
using Eco.UmlRt;

namespace Eco.EditorAssists
{
    public static class EcoTaggedValues
    {
        public enum BlobTypeEnum
        {
            Default,
            Image,
            Text,
            IdBlobIsURL
        }

        public sealed class BlobTypeTag
        {
            public const string Tag = "Eco.BlobType";

            public BlobTypeEnum GetValue(ITaggedValues taggedValues)
            {
                string v = taggedValues?.ValueForTag(Tag);
                BlobTypeEnum res;
                return !string.IsNullOrEmpty(v) && System.Enum.TryParse(v, true, out res) ? res : BlobTypeEnum.Default;
            }
        }

        /// <summary>How a blob attribute is shown (tag Eco.BlobType).</summary>
        public static readonly BlobTypeTag BlobType = new BlobTypeTag();
    }
}
