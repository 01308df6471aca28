/*
 * Three route actions: go through Proxy, go Direct, or Block.
 */
namespace Dalneto.Core;

public enum RouteAction { Proxy, Direct, Block }
