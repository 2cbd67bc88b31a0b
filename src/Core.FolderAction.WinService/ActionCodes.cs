/*
 * Numeric codes for folder actions and monitoring-review task actions read from requests; both
 * enums start at 1.
 */
using cz.belletix.db;
using log4net;
using RB.Isor.Common.Services;

namespace Core.FolderAction.WinService
{
    public enum ActionCode
    {
        NEW_VERSION = 1,
        NEXT,
        APPROVE,
        MONITORINGREVIEW
    }

    public enum TaskAction
    {
        CREATE = 1,
        REPLAN,
        DELETE
    }
}
