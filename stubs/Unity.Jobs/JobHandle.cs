// Stand-in for the Unity engine: JobHandle. The stand-in's jobs run when they are scheduled, so
// every handle is complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete() { }

        public static void ScheduleBatchedJobs() { }
    }
}
