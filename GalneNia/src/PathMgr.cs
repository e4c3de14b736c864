//
// PathMgr
//

using System;

namespace GalneNia
{
    /// <summary>
    /// Splits a Windows path into its parts. For "C:\src\app.sln" the path is "C:\src\" with its
    /// trailing backslash, the file name is "app.sln", the base name is "app" and the extension is
    /// ".sln". A null input leaves every part null.
    /// </summary>
    class PathMgr
    {
        private string m_Path;
        private string m_FileName;
        private string m_FullName;
        private string m_BaseName;
        private string m_Extension;
        
        // Convert PathMgr -> string
        public static implicit operator string(PathMgr s)
        {
            return (s.GetFullName());
        }

        // Convert string -> PathMgr
        public static implicit operator PathMgr(string s)
        {
            return (new PathMgr(s));
        }

        // Create
        public PathMgr(string fullname)
        {
            Logger.GetInstance().LogInfo1("PathMgr.PathMgr - ENTER");

            if (fullname == null)
                return;
            m_FullName = fullname;

            // Only backslashes count as separators, so "a/b.txt" gives an empty path and "a/b.txt"
            // as the file name.
            int index = fullname.LastIndexOf('\\');
            if (index >= 0)
            {
                m_Path = fullname.Substring(0, index + 1);
                m_FileName = fullname.Substring(index + 1);
            }
            else
            {
                m_Path = "";
                m_FileName = fullname;
            }

            // Only the last dot counts: "x.tar.gz" gives base "x.tar" and extension ".gz", and
            // ".gitignore" gives an empty base.
            index = m_FileName.LastIndexOf('.');
            if (index >= 0)
            {
                m_BaseName = m_FileName.Substring(0, index);
                m_Extension = m_FileName.Substring(index);
            }
            else
            {
                m_BaseName = m_FileName;
                m_Extension = "";
            }
            Logger.GetInstance().LogInfo1("PathMgr.PathMgr - EXIT");
        }

        // Get accessors
        public string GetPath()
        {
            return m_Path;
        }

        public string GetExtension()
        {
            return m_Extension;
        }
        public string GetBaseName()
        {
            return m_BaseName;
        }

        public string GetFileName()
        {
            return m_FileName;
        }

        public string GetFullName()
        {
            return m_FullName;
        }
    }
}
