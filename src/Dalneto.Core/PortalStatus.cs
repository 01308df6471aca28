/*
 * Three portal statuses: Internet, SignInRequired and Unknown.
 */
namespace Dalneto.Core;

public enum PortalStatus { Internet, SignInRequired, Unknown }
