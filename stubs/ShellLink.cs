// Stand-in for the Windows shell's link object and COM release, compiled instead of
// ObroVel.Update/src/ShellLink.cs when the build is not for Windows (see ObroVelUpdate.csproj).
// A .lnk file here is plain text: target, working folder, description and icon, one a line.
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ObroVel.Update;

public static partial class Installation
{
    private sealed class ShellLink : IShellLinkW, IPersistFile
    {
        private string _path = "", _workingDir = "", _description = "", _icon = "";
        private int _iconIndex;

        public void SetPath(string pszFile) => _path = pszFile;
        public void SetWorkingDirectory(string pszDir) => _workingDir = pszDir;
        public void SetDescription(string pszName) => _description = pszName;
        public void SetIconLocation(string pszIconPath, int iIcon) => (_icon, _iconIndex) = (pszIconPath, iIcon);

        public void GetPath(StringBuilder pszFile, int cch, nint pfd, int fFlags) =>
            pszFile.Clear().Append(_path.Length < cch ? _path : _path[..(cch - 1)]);

        /// <summary>
        /// A null name throws here, while the shell's IPersistFile.Save writes to the object's
        /// current file instead.
        /// </summary>
        public void Save(string? pszFileName, bool fRemember) =>
            File.WriteAllLines(pszFileName!, [_path, _workingDir, _description, $"{_icon},{_iconIndex}"]);

        public void Load(string pszFileName, int dwMode)
        {
            var lines = File.ReadAllLines(pszFileName);
            var comma = lines.Length < 4 ? -1 : lines[3].LastIndexOf(',');
            if (comma < 0 || !int.TryParse(lines[3][(comma + 1)..], out _iconIndex))
                throw new System.Runtime.InteropServices.COMException("not a shell link: " + pszFileName);
            (_path, _workingDir, _description, _icon) = (lines[0], lines[1], lines[2], lines[3][..comma]);
        }

        public void GetIDList(out nint ppidl) => throw new NotSupportedException();
        public void SetIDList(nint pidl) => throw new NotSupportedException();
        public void GetDescription(StringBuilder pszName, int cch) => throw new NotSupportedException();
        public void GetWorkingDirectory(StringBuilder pszDir, int cch) => throw new NotSupportedException();
        public void GetArguments(StringBuilder pszArgs, int cch) => throw new NotSupportedException();
        public void SetArguments(string pszArgs) => throw new NotSupportedException();
        public void GetHotkey(out short pwHotkey) => throw new NotSupportedException();
        public void SetHotkey(short wHotkey) => throw new NotSupportedException();
        public void GetShowCmd(out int piShowCmd) => throw new NotSupportedException();
        public void SetShowCmd(int iShowCmd) => throw new NotSupportedException();
        public void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon) => throw new NotSupportedException();
        public void SetRelativePath(string pszPathRel, int dwReserved) => throw new NotSupportedException();
        public void Resolve(nint hwnd, int fFlags) => throw new NotSupportedException();
        public void GetClassID(out Guid pClassID) => throw new NotSupportedException();
        public int IsDirty() => throw new NotSupportedException();
        public void SaveCompleted(string pszFileName) => throw new NotSupportedException();
        public void GetCurFile(out string ppszFileName) => throw new NotSupportedException();
    }
}

/// <summary>Stand-in for the framework's Marshal.FinalReleaseComObject, which throws
/// PlatformNotSupportedException off Windows: a stand-in link holds nothing to release.</summary>
internal static class Marshal
{
    /// <summary>
    /// The argument is ignored. The framework's method throws for null or for an object that is not
    /// a COM object.
    /// </summary>
    public static int FinalReleaseComObject(object o) => 0;
}
