/*
 * Shared Windows helpers for a cleanup tool: timestamped logging, running external processes and
 * temporary PowerShell scripts with captured output, expanding wildcard path patterns, deleting
 * files and directories through Win32 calls with several fallbacks, and Shell recycle-bin and
 * service operations. The deletion path first tries the `\\?\` long-path form and then the plain
 * path. When access is denied, it clears attributes and then falls back to a backup-semantics
 * delete-on-close open. That last step can only get past access checks when the backup and restore
 * privileges enabled by EnablePrivileges are active in the process token.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace GarleBex;

/// <summary>
/// The message is stamped with local time as HH:mm:ss and forwarded to Sink; while Sink is null,
/// messages are dropped.
/// </summary>
public static class Log { public static Action<string>? Sink; public static void W(string s) => Sink?.Invoke($"[{DateTime.Now:HH:mm:ss}] {s}"); }

public static class U
{
    // Единый источник путей окружения (в т.ч. %USERPROFILE%) — Environment.
    public static string Bytes(long b){if(b<0)return "?";double v=b;string[] un={L.T("Б"),L.T("КБ"),L.T("МБ"),L.T("ГБ"),L.T("ТБ")};int i=0;while(v>=1024&&i<un.Length-1){v/=1024;i++;} return i==0?L.F("{0} Б",b):$"{v:0.#} {un[i]}";}
    /// <summary>
    /// Unknown %NAME% references are left unchanged by ExpandEnvironmentVariables.
    /// </summary>
    public static string Env(string p)=>Environment.ExpandEnvironmentVariables(p);
    /// <summary>
    /// Any exception, such as a failure to read the current identity, is reported as not elevated.
    /// </summary>
    public static bool IsAdmin(){try{using var id=System.Security.Principal.WindowsIdentity.GetCurrent();return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);}catch{return false;}}
    /// <summary>
    /// PowerShell 7 is preferred when it exists at either location; the Windows PowerShell fallback
    /// path is returned without an existence check.
    /// </summary>
    public static string Pwsh{get{foreach(var p in new[]{@"C:\Program Files\PowerShell\7\pwsh.exe",Env(@"%ProgramFiles%\PowerShell\7\pwsh.exe")})if(File.Exists(p))return p;return Env(@"%SystemRoot%\System32\WindowsPowerShell\v1.0\powershell.exe");}}

    // Скрипт пишется во временный .ps1 в UTF-8 с BOM: без BOM Windows PowerShell 5.1 читает файл как cp1252
    // и ломает любой русский текст. Вывод скрипта переключается на UTF-8.
    public static ProcResult Ps(string script,CancellationToken ct=default,Action<string>? onLine=null)
    {
        var tmp=Path.Combine(Path.GetTempPath(),"GarleBex");Directory.CreateDirectory(tmp);
        // The GUID in "N" format gives each call its own file name, so concurrent scripts don't
        // overwrite each other.
        var file=Path.Combine(tmp,$"ps_{Guid.NewGuid():N}.ps1");
        // The two prepended lines shift the script's own line numbers by two in PowerShell error
        // messages; setting $ProgressPreference keeps progress bars out of the captured output.
        File.WriteAllText(file,"[Console]::OutputEncoding=[System.Text.Encoding]::UTF8\r\n$ProgressPreference='SilentlyContinue'\r\n"+script,new UTF8Encoding(true)); // BOM — иначе cp1252
        // The script file is removed even if Run throws; a failed delete is ignored.
        try{return Run(Pwsh,$"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\"",ct,onLine);}finally{try{File.Delete(file);}catch{}}
    }
    /// <summary>
    /// Code is -1 when the process could not be started, and Err then holds the exception message
    /// instead of process output.
    /// </summary>
    public sealed class ProcResult{public int Code;public string Out="";public string Err="";}
    public static ProcResult Run(string exe,string args,CancellationToken ct=default,Action<string>? onLine=null,bool oem=false,int timeoutMs=0,bool log=false)
    {
        if(log)Log.W(exe+" "+args);
        var psi=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,
            StandardOutputEncoding=oem?Encoding.GetEncoding(OemCodePage()):new UTF8Encoding(false),StandardErrorEncoding=oem?Encoding.GetEncoding(OemCodePage()):new UTF8Encoding(false)};
        var r=new ProcResult();
        using var p=new Process{StartInfo=psi};
        var so=new StringBuilder();var se=new StringBuilder();
        // A null Data marks end of stream. onLine receives stdout and stderr lines interleaved,
        // and the callback may run on worker threads.
        p.OutputDataReceived+=(_,e)=>{if(e.Data==null)return;so.AppendLine(e.Data);onLine?.Invoke(e.Data);};
        p.ErrorDataReceived+=(_,e)=>{if(e.Data==null)return;se.AppendLine(e.Data);onLine?.Invoke(e.Data);};
        try{p.Start();}catch(Exception e){r.Code=-1;r.Err=e.Message;return r;}
        // Asynchronous reading starts before waiting, so a child that fills its pipe buffer cannot
        // stall.
        p.BeginOutputReadLine();p.BeginErrorReadLine();
        // Cancellation kills the process; if the token is already cancelled, Register runs the
        // kill immediately. The registration ends when the method returns.
        using var reg=ct.Register(()=>{try{p.Kill();}catch{}});
        // With timeoutMs=5000, a process still running after 5 s is killed. The parameterless
        // WaitForExit then also waits until redirected output has been fully read. A timeoutMs of
        // 0 waits without limit.
        if(timeoutMs>0){if(!p.WaitForExit(timeoutMs)){try{p.Kill();}catch{}}p.WaitForExit();}else p.WaitForExit();
        r.Code=p.ExitCode;r.Out=so.ToString();r.Err=se.ToString();return r;
    }
    [DllImport("kernel32.dll")]private static extern uint GetOEMCP();
    /// <summary>
    /// 866 is used only if the GetOEMCP call itself throws.
    /// </summary>
    private static int OemCodePage(){try{return (int)GetOEMCP();}catch{return 866;}}
    /// <summary>
    /// An existing file is selected in its folder and an existing directory is opened. Otherwise
    /// the parent folder is opened if it exists. All errors are swallowed.
    /// </summary>
    public static void OpenInExplorer(string path){try{if(File.Exists(path))Process.Start("explorer.exe",$"/select,\"{path}\"");else if(Directory.Exists(path))Process.Start("explorer.exe",$"\"{path}\"");else{var par=Path.GetDirectoryName(path);if(par!=null&&Directory.Exists(par))Process.Start("explorer.exe",$"\"{par}\"");}}catch{}}

    // Глоб: * и ? допускаются в любом компоненте пути; файлы подбираются только в последнем.
    public static readonly EnumerationOptions NoReparse=new(){IgnoreInaccessible=true,AttributesToSkip=FileAttributes.ReparsePoint,RecurseSubdirectories=false,ReturnSpecialDirectories=false};
    /// <summary>
    /// Reparse points such as junctions and symlinks are skipped so walks cannot loop or leave the
    /// tree, and inaccessible entries are ignored instead of throwing.
    /// </summary>
    public static readonly EnumerationOptions NoReparseRecursive=new(){IgnoreInaccessible=true,AttributesToSkip=FileAttributes.ReparsePoint,RecurseSubdirectories=true,ReturnSpecialDirectories=false};
    public static List<string> Glob(string pattern)
    {
        var res=new List<string>();
        pattern=Env(pattern);
        // Without wildcards, the expanded path is returned only if it exists, for example "%TEMP%"
        // becomes the temp directory.
        if(!pattern.Contains('*')&&!pattern.Contains('?')){if(Directory.Exists(pattern)||File.Exists(pattern))res.Add(pattern);return res;}
        // "C:\Users\*\AppData\Local\Temp" splits into C:, Users, *, AppData, Local, Temp. The
        // drive part gets its backslash back below so it is a rooted path.
        var parts=pattern.Split('\\',StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length==0)return res;
        // Рекурсивный обход: маска передаётся прямо в EnumerateDirectories/EnumerateFiles,
        // в результат попадает только совпавшее.
        Walk(parts[0].EndsWith(':')?parts[0]+"\\":parts[0],parts,1,res);
        return res;
    }
    private static void Walk(string cur,string[] parts,int i,List<string> res)
    {
        // All components are consumed, so the path is kept only if it exists as a file or
        // directory.
        if(i==parts.Length){if(Directory.Exists(cur)||File.Exists(cur))res.Add(cur);return;}
        var part=parts[i];bool last=i==parts.Length-1;
        // Literal components are appended without listing the directory; whether the path exists
        // is checked only at the end or at the next wildcard.
        if(!part.Contains('*')&&!part.Contains('?')){Walk(Path.Combine(cur,part),parts,i+1,res);return;}
        if(!Directory.Exists(cur))return;
        try
        {
            // On the last component, a matching directory also reaches the end of recursion and is
            // added. So "Temp\*" yields both subdirectories and files.
            foreach(var d in Directory.EnumerateDirectories(cur,part,NoReparse))Walk(d,parts,i+1,res);
            if(last)foreach(var f in Directory.EnumerateFiles(cur,part,NoReparse))res.Add(f);
        }catch{}
    }

    // Удаление: длинные пути — через \\?\, затем обычный путь.
    public static bool DeleteFile(string p,out int err)
    {
        err=0;
        // Each form is tried in turn; err keeps the last Win32 code when deletion fails.
        foreach(var wp in new[]{Wide(p),p})
        {
            if(DeleteFileW(wp))return true;
            err=Marshal.GetLastWin32Error();
            // Access denied (5) or sharing violation (32): attributes are reset to NORMAL,
            // clearing read-only, and the delete is retried once.
            if(err==5||err==32){SetFileAttributesW(wp,FILE_ATTRIBUTE_NORMAL);if(DeleteFileW(wp)){err=0;return true;}err=Marshal.GetLastWin32Error();}
            if(err==5&&BackupDelete(wp,false)){err=0;return true;}
            // File not found (2) counts as success because the goal is that the file is gone.
            if(err==2){err=0;return true;} // уже нет
            if(err is 3 or 161)continue; // путь не принят — пробуем следующую форму
            return false;
        }
        // Both forms rejected the path; this is still a success if the file no longer exists.
        if(!File.Exists(p)){err=0;return true;}
        return false;
    }
    /// <summary>
    /// RemoveDirectoryW removes only empty directories, so callers must empty a directory first.
    /// </summary>
    public static bool RemoveDir(string p)
    {
        foreach(var wp in new[]{Wide(p),p})
        {
            if(RemoveDirectoryW(wp))return true;
            int e=Marshal.GetLastWin32Error();
            // Resetting to plain DIRECTORY clears read-only, hidden and system flags before the
            // retry.
            if(e==5){SetFileAttributesW(wp,FILE_ATTRIBUTE_DIRECTORY);
                if(RemoveDirectoryW(wp))return true;e=Marshal.GetLastWin32Error();}
            if(e==5&&BackupDelete(wp,true))return true;
            if(e==2)return true;      // уже нет
            if(e is 3 or 161)continue; // путь не принят — пробуем следующую форму
            return false;
        }
        return !Directory.Exists(p); // true, если каталога уже нет
    }
    // Удаление открытием с правом DELETE и флагами BACKUP_SEMANTICS|DELETE_ON_CLOSE: объект удаляется
    // при закрытии хэндла. Возвращает успех по факту.
    private static bool BackupDelete(string path,bool dir)
    {
        // Share mode 7 allows read, write and delete by others. BACKUP_SEMANTICS is needed to open
        // a directory handle at all.
        var h=CreateFileW(path,0x10000/*DELETE*/,7,IntPtr.Zero,3/*OPEN_EXISTING*/,0x02000000/*BACKUP_SEMANTICS*/|0x04000000/*DELETE_ON_CLOSE*/|(dir?0u:FILE_ATTRIBUTE_NORMAL),IntPtr.Zero);
        // IntPtr(-1) is INVALID_HANDLE_VALUE.
        if(h==IntPtr.Zero||h==new IntPtr(-1))return false;
        // Closing the only handle carries out the delete-on-close; a non-empty directory stays.
        CloseHandle(h);
        // Absence is checked in both the prefixed and plain forms before reporting success.
        return dir?!Directory.Exists(path)&&!Directory.Exists(Unwide(path))
                  :!File.Exists(path)&&!File.Exists(Unwide(path));
    }
    const uint FILE_ATTRIBUTE_NORMAL=0x80,FILE_ATTRIBUTE_DIRECTORY=0x10;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool DeleteFileW(string path);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool RemoveDirectoryW(string path);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool SetFileAttributesW(string path,uint attrs);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]internal static extern IntPtr CreateFileW(string path,uint access,uint share,IntPtr sec,uint disp,uint flags,IntPtr templ);
    [DllImport("kernel32.dll")]internal static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// Returns the system message text for a Win32 error code, such as error 5 for access denied.
    /// </summary>
    public static string Win32Msg(int err)=>new Win32Exception(err).Message;

    // Включает в токене процесса права SeBackup/SeRestore/SeTakeOwnership (если они у него есть).
    public static void EnablePrivileges()
    {
        // Each privilege is enabled separately, so one that is missing or fails does not stop the
        // others; the AdjustTokenPrivileges result is not checked.
        foreach(var pr in new[]{"SeBackupPrivilege","SeRestorePrivilege","SeTakeOwnershipPrivilege"})
        try{
            // 8|32 requests TOKEN_QUERY and TOKEN_ADJUST_PRIVILEGES; the token handle is closed in
            // finally.
            if(!OpenProcessToken(Process.GetCurrentProcess().Handle,8u|32u,out var tok))continue;try
            {const uint SE_PRIVILEGE_ENABLED=2;var tkp=new TOKEN_PRIVILEGES{PrivilegeCount=1,Attributes=SE_PRIVILEGE_ENABLED};
            if(LookupPrivilegeValueW(null!,pr,out tkp.Luid))AdjustTokenPrivileges(tok,false,ref tkp,0,IntPtr.Zero,IntPtr.Zero);}finally{CloseHandle(tok);}
        }catch{}
    }

    // Префикс \\?\ (для сетевых путей \\?\UNC\srv\share) — для I/O с длинными путями; Unwide снимает его для показа/логов.
    public static string Unwide(string p)=>p.StartsWith(@"\\?\UNC\")?@"\\"+p.Substring(8):p.StartsWith(@"\\?\")?p.Substring(4):p;
    /// <summary>
    /// On non-Windows separators the path is returned unchanged. \\srv\share\f becomes
    /// \\?\UNC\srv\share\f, C:\x becomes \\?\C:\x, and prefixed paths are kept.
    /// </summary>
    public static string Wide(string p)=>Path.DirectorySeparatorChar=='/'?p:p.StartsWith(@"\\?\")?p:p.StartsWith(@"\\")?@"\\?\UNC\"+p.Substring(2):@"\\?\"+p;
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr h,uint access,out IntPtr tok);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool LookupPrivilegeValueW(string sys,string name,out long luid);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool AdjustTokenPrivileges(IntPtr tok,bool disableAll,ref TOKEN_PRIVILEGES tp,uint len,IntPtr prev,IntPtr retLen);
    /// <summary>
    /// Pack=4 places the 8-byte LUID at offset 4, matching the Win32 layout of a count followed by
    /// one LUID_AND_ATTRIBUTES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=4)]struct TOKEN_PRIVILEGES{public uint PrivilegeCount;public long Luid;public uint Attributes;}

    // Одна операция оболочки над всеми путями. recycle=true — в корзину. Возвращает код SHFileOperation.
    public static int ShellDelete(IEnumerable<string> paths,bool recycle)
    {
        // pFrom is a null-separated list ending in a double null. wFunc 3 is FO_DELETE and 0x10
        // suppresses confirmation. Recycling adds FOF_ALLOWUNDO (0x40) and FOF_WANTNUKEWARNING
        // (0x4000).
        var op=new SHFILEOPSTRUCT{wFunc=3,pFrom=string.Join("\0",paths)+"\0\0",fFlags=(ushort)(0x0010|(recycle?0x0040|0x4000:0))};
        return SHFileOperationW(ref op);
    }
    /// <summary>
    /// A null root queries every drive. cbSize must be set before the call, and -1 is returned for
    /// any nonzero HRESULT.
    /// </summary>
    public static long RecycleBinSize(){var info=new SHQUERYRBINFO{cbSize=Marshal.SizeOf<SHQUERYRBINFO>()};return SHQueryRecycleBinW(null,ref info)==0?info.i64Size:-1;}
    /// <summary>
    /// Flags 0x7 empty the bin on all drives with no confirmation, progress UI or sound; the
    /// HRESULT is returned.
    /// </summary>
    public static int EmptyRecycleBin()=>SHEmptyRecycleBinW(IntPtr.Zero,null,0x7);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]static extern int SHFileOperationW(ref SHFILEOPSTRUCT s);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]static extern int SHQueryRecycleBinW(string? root,ref SHQUERYRBINFO info);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]static extern int SHEmptyRecycleBinW(IntPtr hwnd,string? root,uint flags);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct SHFILEOPSTRUCT{public IntPtr hwnd;public uint wFunc;public string pFrom,pTo;public ushort fFlags;public bool fAnyOperationsAborted;public IntPtr hNameMappings;public string? lpszProgressTitle;}
    struct SHQUERYRBINFO{public int cbSize;public long i64Size,i64NumItems;}

    // Синхронный запуск/остановка службы (остановка — с ожиданием до 20 с); ошибки игнорируются.
    public static void ServiceControl(string name,bool start)
    {
        try{using var sc=new ServiceController(name);
            // Start is requested only from Stopped and returns without waiting; other states are
            // left as they are.
            if(start){if(sc.Status==ServiceControllerStatus.Stopped)sc.Start();}
            else if(sc.Status!=ServiceControllerStatus.Stopped&&sc.CanStop){sc.Stop();sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(20));}
        }catch{}
    }
}

/// <summary>
/// Implemented by views that re-apply their colors from the given Palette.
/// </summary>
public interface IThemed{void ApplyTheme(Palette p);}

public enum Risk{Safe,Medium,High}
public enum StartKind{RunHKCU,RunHKLM,RunHKLM32,RunOnceHKCU,RunOnceHKLM,FolderUser,FolderCommon,Task,Service,ServiceFolder,TaskHidden}
public enum RuleKind{DirContents,Files,RecycleBin,EventLogs,Thumbnails}
