namespace RalteLio.Transfers;

public enum TransferPhase { Prepared, StageIntent, Staged, Verified, BackupIntent, BackedUp, PublishIntent, Published, CleanupIntent, Completed, RollbackIntent, RolledBack, NeedsAttention, Canceled, ResumeEligible }
public enum TransferOutcome { Completed, Skipped, NeedsAttention, Canceled, Failed }
