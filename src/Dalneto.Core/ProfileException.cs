/*
 * Declares the exception type for profile errors.
 */
namespace Dalneto.Core;

public class ProfileException(string message) : Exception(message);
