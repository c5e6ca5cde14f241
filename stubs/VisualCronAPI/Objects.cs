// Stand-in for the scheduler server and its client API: the object classes the server sends
// (namespace VisualCron). Objects that reach the browser keep runtime state in internal fields,
// which neither Json.NET nor JavaScriptSerializer writes, so they serialize as plain JSON.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace VisualCron
{
    public class ExitCodeClass
    {
        public enum ExitCodeResultT { NotSet, Success, Failure, Running }
    }

    public class OutputInfoClass
    {
        public enum OutputT { StandardOutput, StandardError }
    }

    public class SecPermissionsClass
    {
        public enum PermissionT { JobsTab }

        public enum ActionT { Read, Write }
    }

    public class JobClass : JobClass._JobClass
    {
        /// <summary>The part of a job that lists of jobs show.</summary>
        public interface _JobClass
        {
            string Name { get; }
            string Description { get; }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public bool Active { get; set; }
        public List<TaskClass> Tasks { get; set; } = new List<TaskClass>();
        public List<ConditionClass> Conditions { get; set; } = new List<ConditionClass>();
        public JobStatsClass Stats { get; set; } = new JobStatsClass();
        /// <summary>Null when the job has no loop.</summary>
        public JobLoopSettingsClass Loop { get; set; }
    }

    public class JobStatsClass
    {
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateLastExecution { get; set; }
        /// <summary>MinValue: the stand-in has no triggers, so nothing is scheduled.</summary>
        public DateTime DateNextExecution { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public ExitCodeClass.ExitCodeResultT Result { get; set; }
        /// <summary>Seconds the last run took.</summary>
        public double ExecutionTime { get; set; }
        public bool Running { get; set; }
    }

    /// <summary>
    /// Repeats the tasks from StartOrder to EndOrder (task Order values) Iterations times.
    /// </summary>
    public class JobLoopSettingsClass
    {
        public int StartOrder { get; set; }
        public int EndOrder { get; set; }
        public int Iterations { get; set; } = 1;

        /// <summary>The image name of the loop connector beside a task; "" outside a loop.</summary>
        public static string GetLoopConnectorName(string taskId, JobClass job)
        {
            var loop = job == null ? null : job.Loop;
            var task = job == null ? null : job.Tasks.Find(t => t.Id == taskId);
            if (loop == null || task == null || task.Order < loop.StartOrder || task.Order > loop.EndOrder)
            {
                return "";
            }
            return task.Order == loop.StartOrder ? "loop_start.png" : task.Order == loop.EndOrder ? "loop_end.png" : "loop_middle.png";
        }
    }

    public class TaskClass
    {
        public enum TaskT { Execute, Popup }

        public string Id { get; set; }
        public string JobId { get; set; }
        public string Name { get; set; }
        public TaskT TaskType { get; set; }
        public bool Active { get; set; }
        public int Order { get; set; }
        /// <summary>The shell command an Execute task runs through /bin/sh -c.</summary>
        public string Command { get; set; }
        /// <summary>What a Popup task shows: Caption, Text, InputValues and Timeout.</summary>
        public MessageClass Popup { get; set; }
        public List<ConditionClass> Conditions { get; set; } = new List<ConditionClass>();
        public TaskStatsClass Stats { get; set; } = new TaskStatsClass();

        public static Image GetTaskImage(TaskT type)
        {
            return Icons.For(type);
        }
    }

    public class TaskStatsClass
    {
        public DateTime DateLastExecution { get; set; }
        public ExitCodeClass.ExitCodeResultT Result { get; set; }
        public int ExitCode { get; set; }
        public bool Running { get; set; }
        /// <summary>The output of the last run, null before the first.</summary>
        public LogTaskOutputClass Output { get; set; }
    }

    public class LogTaskOutputClass
    {
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
    }

    /// <summary>What the end of a job's or a task's run reads and sets (ServerState.EndRun).</summary>
    internal interface IRun
    {
        DateTime Started { get; }
        int ExitCode { get; }
        double ExecutionTime { set; }
        ExitCodeClass.ExitCodeResultT ExitCodeResult { set; }
    }

    public class VCJobProcessClass : IRun
    {
        public int Id { get; set; }
        /// <summary>The execution id; the job's task processes and log rows carry it too.</summary>
        public Guid UniqueId { get; set; }
        public string JobId { get; set; }
        public DateTime Started { get; set; }
        public int ExitCode { get; set; }
        public ExitCodeClass.ExitCodeResultT ExitCodeResult { get; set; }
        public double ExecutionTime { get; set; }
        internal volatile bool Stopping;
    }

    public class VCTaskProcessClass : IRun
    {
        public Guid UniqueId { get; set; }
        public string JobId { get; set; }
        public string TaskId { get; set; }
        public int TaskPId { get; set; }
        public int JobPId { get; set; }
        public int WId { get; set; }
        public string Name { get; set; }
        public DateTime Started { get; set; }
        public int ExitCode { get; set; }
        public ExitCodeClass.ExitCodeResultT ExitCodeResult { get; set; }
        public double ExecutionTime { get; set; }
        internal Process Command;
        internal string PopupId;
        internal MessageClass PopupAnswer;
        /// <summary>Set when a popup is answered or the task is stopped.</summary>
        internal readonly ManualResetEvent Wake = new ManualResetEvent(false);
    }

    public class LogJobHistoryClass
    {
        public string JobId { get; set; }
        public Guid ExecutionId { get; set; }
        public DateTime Started { get; set; }
        public double ExecutionTime { get; set; }
        public int ExitCode { get; set; }
        public ExitCodeClass.ExitCodeResultT ExitCodeResult { get; set; }
    }

    public class LogTaskHistoryClass
    {
        public Guid ExecutionId { get; set; }
        public string TaskId { get; set; }
        public int TaskPId { get; set; }
        public DateTime Started { get; set; }
        public double ExecutionTime { get; set; }
        public int ExitCode { get; set; }
        public ExitCodeClass.ExitCodeResultT ExitCodeResult { get; set; }
        internal LogTaskOutputClass Output;
    }

    public class LogJobStatsClass
    {
        public int Rows { get; set; }
        public DateTime MaxDate { get; set; }
    }

    /// <summary>
    /// A message between server and clients. A popup request carries Caption, Text, InputValues
    /// and Timeout (seconds); the answer comes back as TaskPopupResponse with the same Id.
    /// </summary>
    public class MessageClass
    {
        public enum MType { TaskPopupRequest, TaskPopupResponse }

        public MType MessageType { get; set; }
        public string Id { get; set; }
        public string Caption { get; set; }
        public string Text { get; set; }
        public List<TaskPopupInputValueClass> InputValues { get; set; } = new List<TaskPopupInputValueClass>();
        public int Timeout { get; set; } = 300;
        public TaskPopupResponseClass PopupResponse { get; set; }
    }

    public class TaskPopupResponseClass
    {
        public enum TaskPopupCloseSourceT { NotSet, CodeClose, AutoClose, CloseButton, Timeout }

        public TaskPopupCloseSourceT TaskPopupCloseSourceType { get; set; }
        public System.Windows.Forms.DialogResult DialogResult { get; set; }
        public List<TaskPopupInputValueClass> InputValues { get; set; } = new List<TaskPopupInputValueClass>();
    }

    public class TaskPopupInputValueClass
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public object Value { get; set; }
    }

    public class CertificateClass
    {
        public enum CertificateT { Authority }

        public string Id { get; set; }
        public CertificateT Type { get; set; }
        public string VCName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string IssuerName { get; set; }
        public bool SelfSigned { get; set; }
        public bool PrivateKeyExists { get; set; }
        public bool CanEncrypt { get; set; }
        public bool CanSign { get; set; }
        public bool IsKeyValid { get; set; }
    }

    public class ConditionSetClass : ConditionSetClass._ConditionSetClass
    {
        /// <summary>The part of a condition set that lists show.</summary>
        public interface _ConditionSetClass
        {
            string Id { get; }
            string Description { get; }
        }

        public string Id { get; set; }
        public string Description { get; set; }
        public List<ConditionClass> Conditions { get; set; } = new List<ConditionClass>();
    }

    public class ConditionClass
    {
        public enum ConditionT { FileExists, ProcessRunning }

        public string Id { get; set; }
        public string Description { get; set; }
        public ConditionT ConditionType { get; set; }

        public static Image GetConditionImage(ConditionT type)
        {
            return Icons.For(type);
        }
    }

    public class ConnectionClass
    {
        public enum ProtocolT { FTP, SFTP }

        public string Name { get; set; }
        public ProtocolT ProtocolType { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }

        public static Image GetProtocolTypeImage(ProtocolT type)
        {
            return Icons.For(type);
        }
    }

    public class NetworkCredentialClass
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public ImpersonationOptionsClass ImpersonationOptions { get; set; } = new ImpersonationOptionsClass();
    }

    public class ImpersonationOptionsClass
    {
        public bool LocalLogin { get; set; }
        public bool LoadProfile { get; set; }
    }

    public class NetworkDriveClass
    {
        public string Drive { get; set; }
        public string Path { get; set; }
        /// <summary>The id of the credential used to map the drive.</summary>
        public string Credential { get; set; }
        public bool Controlled { get; set; }
        /// <summary>0 when connected.</summary>
        public int Status { get; set; }
    }

    public class TaskNotificationClass
    {
        public TaskClass Task { get; set; }
    }

    public class PGPKeyRingClass
    {
        public string Name { get; set; }
    }

    public class UserVariableClass
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ObjectType { get; set; }
        public string Value { get; set; }
    }

    public class ClientConnectionClass
    {
        public enum ClientT { API }

        public string UserId { get; set; }
        public string WindowsUserName { get; set; }
        public int SessionID { get; set; }
        public ClientT ClientType { get; set; }
        public DateTime ConnectionDate { get; set; }
        public string Address { get; set; }
    }

    /// <summary>Blank 16x16 icons, one colour per enum value.</summary>
    internal static class Icons
    {
        internal static Image For(Enum value)
        {
            var b = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.FromArgb(80 + Convert.ToInt32(value) * 40 % 160, 120, 200));
            }
            return b;
        }
    }
}
