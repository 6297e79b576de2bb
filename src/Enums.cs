/*
 * Groups enums nested in a static class, so callers name them as Enums.SearchType and the like;
 * only SID_NAME_USE sets an explicit value.
 */
namespace Tulpep.Boardgent.Utils
{
    public static class Enums
    {
        public enum SearchType
        {
            Group,
		    Computer,
		    ClassName,
            AttributeName
        }

        public enum UpdateResponse
        {
            NoUpdateRequired,
            GeneralError,
            UpdateDownloaded
        }

        /// <summary>
        /// Members count up from zero with None as 0, so a member's place in the list is its code.
        /// </summary>
        public enum RegValueType
        {
            None,
            NullEndingUnicodeString,
            NullEndingWithEVUnicodeString,
            Binary,
            Int32,
            Int32BigEnding,
            SymbolicLinkUnicode,
            MultipleUnicodeStrings,
            ResourceListMap,
            ResourceListHardware
        }

        /// <summary>
        /// Numbering starts at 1, so SidTypeComputer is 9 and 0 matches no member.
        /// </summary>
        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }
    }
}
