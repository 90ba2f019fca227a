/*
 * Holds one temp file path, picked at construction from a host, from the app-wide temp name when
 * the host is null, or from a base folder, and deletes that file on Dispose(). The finalizer runs
 * Dispose(false), which only marks the object disposed, so skipping Dispose leaves the file on
 * disk.
 */
using System;
using System.Security.Cryptography;


namespace PAClientShared
{
    public class CircleTempfile : IDisposable
    {
		private	bool m_disposed;
        static IPALog		m_log               = null;  // For stdLog


        static IPALog log {get{ if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }}

        // Destructor.
        ~CircleTempfile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            try
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        // Finalization is suppressed before the delete, so the finalizer is
                        // skipped even if the delete below throws.
                        GC.SuppressFinalize(this);
                    
						Paths.SafeDelete(m_tempFileFullPath);
                    }

                    m_disposed = true;
                }
            }
            catch (Exception ex)
            {
	            EH.StdLogException(log, ex);
            }

        }


		string m_tempFileFullPath = string.Empty;

        public CircleTempfile(FendaDorHost host)
        {
			if (host == null)
			{
				this.m_tempFileFullPath = ClientShared.GetAppInternalTempFileName();
			}
			else
			{
				this.m_tempFileFullPath = host.GetCircleInternalTempFileName();
			}
        }
        
		public CircleTempfile(string baseFolder)
        {
			this.m_tempFileFullPath = FendaDorHost.GetCircleInternalTempFileName(baseFolder);
        }

		public string FilePath { get { return m_tempFileFullPath; } }
	}
}
