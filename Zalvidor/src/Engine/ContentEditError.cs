/*
 * Declares a sealed exception type whose only data is the message passed to its constructor.
 */
namespace Zalvidor.Engine;

public sealed class ContentEditError(string message) : Exception(message);
