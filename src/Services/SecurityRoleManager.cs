namespace MovieMaker.Bll.Services
{
    using MovieMaker.Infrastructure.Interfaces;
    using MovieMaker.LogFactory.ITF;
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;

    /// <summary>
    /// Grants the current Windows user Modify rights on an existing directory or file. Paths that
    /// don't exist are ignored without a log entry, and failures are logged rather than thrown.
    /// </summary>
    public sealed class SecurityRoleManager : ISecurityRole
    {
        private ILog _Logger = null;
        public SecurityRoleManager(ILog logger)
        {
            _Logger = logger;
        }

        /// <summary>
        /// 安全权限
        /// </summary>
        public bool IsAdministrator()
        {
            // Checks the current process token, so under UAC a non-elevated administrator gets
            // false.
            var ret = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            _Logger?.Log(LogType.INFO, string.Format("current environment control:{0}", ret));
            return ret;
        }

        /// <summary>
        /// 目录权限
        /// </summary>
        /// <param name="dirPath"></param>
        public void SetDirectorySecurity(string dirPath)
        {
            var direcotryInfo = new DirectoryInfo(dirPath);
            if(direcotryInfo.Exists)
            {
                try
                {
                    var directorySecurity = this.GetDirectorySecurity(direcotryInfo);
                    direcotryInfo.SetAccessControl(directorySecurity);
                    _Logger?.Log(LogType.INFO, "set " + dirPath + " security success.");
                }
                catch(Exception ex)
                {
                    _Logger?.Log(LogType.ERROR, "set " + dirPath + " security fail.", ex);
                }

            }
        }

        /// <summary>
        ///  文件权限
        /// </summary>
        /// <param name="filePath"></param>
        public void SetFileSecurity(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if(fileInfo.Exists)
            {
                try
                {
                    var fileSecurity = GetFileSecurity(fileInfo);
                    fileInfo.SetAccessControl(fileSecurity);
                    _Logger?.Log(LogType.INFO, "set " + filePath + " security success.");
                }
                catch(Exception ex)
                {
                    _Logger?.Log(LogType.ERROR, "set " + filePath + " security fail.", ex);
                }
            }
        }

        private DirectorySecurity GetDirectorySecurity(DirectoryInfo direcotryInfo)
        {
            var accessControl = direcotryInfo.GetAccessControl(AccessControlSections.All);
            // With PropagationFlags.None, the rule covers the directory itself, its subfolders and
            // its files.
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // Modify rights go to the current user alone, not to every local user.
            var currentUser = new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow);
            bool modified;
            // Add merges into an existing allow rule for the same user instead of adding a second
            // entry.
            accessControl.ModifyAccessRule(AccessControlModification.Add, currentUser, out modified);
            return accessControl;
        }

        private FileSecurity GetFileSecurity(FileInfo fileInfo)
        {
            var accessControl = fileInfo.GetAccessControl();
            // Files take no inheritance flags, so this rule applies to this file only.
            accessControl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.Modify, AccessControlType.Allow));
            return accessControl;
        }

    }
}
