using System.Security.Cryptography;
namespace RalteLio.Core;
public enum TargetPresence { Missing, Exists, Unknown }
