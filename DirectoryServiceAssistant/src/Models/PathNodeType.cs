/*
 * Enumerates the kinds of node a directory path tree can show, from Forest and DC down to users,
 * plus FailedConnect and Unknown.
 */
using System.DirectoryServices;
using ElteLix.Library;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    public enum PathNodeType
    {
        Forest,
        DC,
        FolderClosed,
        FolderOpen,
        Server,
        Computer,
        User,
        ComputerSearch,
        UserAdd,
        UserGroup,
        FailedConnect,
        Unknown
    }
}
