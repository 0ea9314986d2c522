/*
 * Names the three transfer lists: queue, completed and failed.
 */
namespace RalteLio.Desktop;

public enum TransferList { Queue, Completed, Failed }
