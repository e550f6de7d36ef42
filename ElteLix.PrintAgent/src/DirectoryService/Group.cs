/*
 * Adds a parameterless constructor and one that sets GroupId and DistinguishedName from its
 * arguments.
 */
namespace ElteLix.PrintAgent.DirectoryService
{
    public partial class Group
    {
        public Group()
        {
        }

        public Group(string groupId, string distinguishedName)
        {
            GroupId = groupId;
            DistinguishedName = distinguishedName;
        }
    }
}
