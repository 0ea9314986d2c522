/*
 * Defines the states a queued item can be in.
 */
namespace RalteLio.Desktop;

public enum QueueStatus { Pending, Running, Completed, Skipped, Canceled, Failed, NeedsAttention, ResumePending }
