namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// A link specification that names the desktop room the link opens in.
    /// </summary>
    public class LinkRoomDetails : LinkSpecification
    {
        public LinkRoomDetails(params ItemLinkType[] linkTypes) : base(linkTypes)
        {
        }

        /// <summary>The link opens in the learner's curriculum.</summary>
        public bool IsCurriculum { get; set; }

        /// <summary>The link opens in the learner's education history.</summary>
        public bool IsEduHistory { get; set; }
    }
}
