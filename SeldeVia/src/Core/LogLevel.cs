/*
 * Six log entry kinds: Info, Ok, Warn, Error, Raw and Step.
 */
namespace SeldeVia.Core;

public enum LogLevel { Info, Ok, Warn, Error, Raw, Step }
