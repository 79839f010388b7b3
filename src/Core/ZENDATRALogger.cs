/*
 * Appends timestamped messages to one log file, but only when debug output was enabled at
 * construction. The constructor fixes the path from the plugin system name, and writing, clearing
 * and reading all share that path. Every file error is swallowed, so callers never see an
 * exception, and a failed read returns null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    public class ZENDATRALogger
    {
        private readonly INopFileProvider _fileProvider;
        private readonly bool _showDebugInfo;
        private string _nameSpace;
        private string _logFilePath;  

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo              = showDebugInfo;
            _nameSpace                  = EXactHostedCheckoutDefaults.SystemName;
            _nameSpace                  = _nameSpace.Replace(".Payments.EXactHostedCheckout", ""); 
            // Stripping the suffix can leave an empty string, for example when the system name is
            // exactly that suffix, so a fallback name keeps the file name non-empty.
            _nameSpace                  = (_nameSpace.Length == 0) ? "Fox.EXactHostedCheckout" : _nameSpace;
            _fileProvider               = EngineContext.Current.Resolve<INopFileProvider>();
            _logFilePath                = _fileProvider.MapPath(@"logs\" + _nameSpace + ".log");
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                // Checked before formatting, so a disabled logger does no work at all.
                if ( _showDebugInfo == false ) return;

                message                 = String.Format("{0} {1}{2}", DateTime.Now.ToString("MM/dd/yy HH:mm:ss:fff tt"), Environment.NewLine, message);

                try
                {
                    if (_fileProvider.FileExists(_logFilePath))
                    {
                        // Above 10,485,760 bytes the whole file is deleted, so the log restarts
                        // with this message rather than being trimmed. If this check fails, the
                        // append is still attempted.
                        if (_fileProvider.FileLength(_logFilePath) > 1024 * 1024 * 10) //10 MB
                        {
                            _fileProvider.DeleteFile(_logFilePath);
                        }
                    }
                }
                catch { }

                // Append mode creates the file if it is missing, and FileShare.Read lets readers
                // open it during the write.
                using (FileStream stream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write,FileShare.Read))
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        await writer.WriteLineAsync(message);
                    }
                }
            }
            catch{}
        }


        public void ClearLogFile()
        {
            try
            {
                if (_fileProvider.FileExists(_logFilePath))
                {
                    _fileProvider.DeleteFile(_logFilePath);
                }
            }
            catch{}
        }

        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        public async Task<Byte[]> ReadAllBytesAsync()
        {
            try
            {
                // A missing file and a read failure both return null, so callers cannot tell them
                // apart.
                if (!_fileProvider.FileExists(_logFilePath)) return null;
                return await _fileProvider.ReadAllBytesAsync(_logFilePath);
            }
            catch 
            {
                return null;
            }
        }
    }
}
