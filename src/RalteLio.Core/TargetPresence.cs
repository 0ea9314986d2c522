/*
 * Records whether a target exists, with Unknown when this could not be determined.
 */
namespace RalteLio.Core;
public enum TargetPresence { Missing, Present, Unknown }
