/*
 * Persists pending cloud updates as jobs in FendaDorConfig.Settings.QueuedCloudUpdates and runs
 * them per host. Every shown read or write of that list happens inside the MOD_SETTINGS_MUTEX
 * mutex. AddJob appends, grooms and saves in one hold. ProcessQueuedJobs copies the host's
 * incomplete jobs under the mutex, runs each one outside it, then retakes it to record the result
 * and save. A successful job is marked Completed and stays in the list until a later AddJob grooms
 * it. A failed job keeps Completed false and is tried again on the next ProcessQueuedJobs call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MessagesPCL;

namespace PAClientShared
{
    [Serializable]
    public class QueuedCloudUpdateJob
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
        //-------------------------------

        public static int MAX_COMPLETED_JOB_AGE_DAYS = 5;

        private QueuedCloudUpdateJobType    JobType = QueuedCloudUpdateJobType.QCUJT_Unknown;

        public DateTime                     DateCreatedUTC = DateTime.MinValue;
        public string                       CircleID = string.Empty;
        public int                          JobRetryCount = 0;
        public bool                         Completed = false;
        public string                       Data1 = string.Empty;
        public object                       Object1 = null;

        //-------------------------------

        public QueuedCloudUpdateJob(QueuedCloudUpdateJobType jobType, string circleID)
        {
            JobType         = jobType;
            DateCreatedUTC  = G.TimeFix.UtcNow;
            CircleID        = circleID;
        }

        //-------------------------------
        public static bool AddJob(QueuedCloudUpdateJob job)
        {
            // Returns true only after Save completes; any exception is logged and gives false.
            var bRet = false;
            try
            {
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    FendaDorConfig.Settings.QueuedCloudUpdates.Add(job);
                    GroomOldQueuedJobs();
                    FendaDorConfig.Settings.Save(); 
                    bRet = true;
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => job)); }
            return bRet;
        }
        private static void GroomOldQueuedJobs()
        {
            // Runs backwards so that RemoveAt does not shift items not yet visited. It must run
            // under the settings mutex, as it does inside AddJob. Age counts from DateCreatedUTC,
            // not from completion: a completed job created 6 days ago (6 > 5) is removed, and one
            // created exactly 5 days ago is kept.
            for (int i = FendaDorConfig.Settings.QueuedCloudUpdates.Count - 1; i >= 0; i--)
            {
                var job = FendaDorConfig.Settings.QueuedCloudUpdates[i];
                if (job.Completed)
                {
                    if (G.TimeFix.UtcNow.Subtract(job.DateCreatedUTC).TotalDays > MAX_COMPLETED_JOB_AGE_DAYS)
                    {
                        log.InfoFormat("{0} Grooming old job: {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job);
                        FendaDorConfig.Settings.QueuedCloudUpdates.RemoveAt(i);
                    }
                }
            }
        }
        
        public override string ToString()
        {
            string sRet = string.Empty;
            try
            {
                sRet = string.Format("QueuedCloudUpdateJobType:{0} Completed {1} DateCreatedUTC {2} Data1 {3}", JobType.GetStringValue(), Completed, DateCreatedUTC.ToString(), Data1);
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return sRet;
        }

        //-------------------------------
        internal static void ProcessQueuedJobs(FendaDorHost host)
        {
            try
            {
                List<QueuedCloudUpdateJob> jobs = new List<QueuedCloudUpdateJob>();
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    // The list holds the same job objects as the settings, so setting Completed or
                    // JobRetryCount below changes the stored entries. CircleID is matched to
                    // host.AppID ignoring case.
                    jobs = FendaDorConfig.Settings.QueuedCloudUpdates.Where(qry => qry.CircleID.EqualsInsensitive(host.AppID) && !qry.Completed).ToList();
                }
                //execute job
                foreach (var job in jobs)
                {
                    // Runs without the mutex held, so a slow cloud call does not block other
                    // settings writers; the mutex is retaken for each job to record the outcome.
                    var jobSuccess = ExecuteQueuedJob(job, host);
                    using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                    {
                        if (jobSuccess)
                        {
                            job.Completed = true;
                            log.InfoFormat("{0} marked job complete: {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job);
                        }
                        else
                        {
                            // The count only grows here; the job stays incomplete and is selected
                            // again next time.
                            job.JobRetryCount++;
                            log.InfoFormat("{0} incremented JobRetryCount for: {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job);
                        }
                        FendaDorConfig.Settings.Save();
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => host.AppID)); }
        }

        private static bool ExecuteQueuedJob(QueuedCloudUpdateJob job, FendaDorHost host)
        {
            bool jobWasCompleted = false; //default false is REQUIRED: an unfinished job must be tried again until successful
            if (job.JobType == QueuedCloudUpdateJobType.QCUJT_MarkInviteCompleted)
            {
                // Data1 carries the invite ID; only an invite not yet marked Completed in the
                // registry matches.
                var dtoInviteToMarkComplete = host.SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(job.Data1) && !qry.Completed).FirstOrDefault();
                if (dtoInviteToMarkComplete == null)
                {
                    log.WarnFormat("{0} could not find invite ID {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job.Data1);
                    jobWasCompleted = true; //doesn't exist, remove it.
                }
                else
                {
                    var pushedOrLocalJob = host.SoMgr.SCU_MarkInviteCompleteCloudUpdate(dtoInviteToMarkComplete);
                    if (pushedOrLocalJob == true)
                    {
                        jobWasCompleted = true; //even if the cloud update is queued for when network is available, we consider this job done at this point
                    }
                }
            }
            else
            {
                EH.StdLog("Unknown job type", log, 70000, null, true, 30, ReflectionHelper.PrintNameVal(() => job.JobType));
                jobWasCompleted = true; //should never happen, unattended unprocessed jobs would just pile up locally forerver? 
            }
            return jobWasCompleted;
        }
    }
}
