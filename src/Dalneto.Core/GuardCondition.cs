/*
 * Five named guard conditions, running from BlockAll to Dhcp.
 */
namespace Dalneto.Core;

public enum GuardCondition { BlockAll, Loopback, Application, TunnelInterface, Dhcp }
