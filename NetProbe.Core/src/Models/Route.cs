/*
 * Route protocol kinds and whether a route is direct or indirect.
 */
using System.Text.Json.Serialization;

namespace NetProbe.Core.Models;

public enum RouteProtocol { Local, Dhcp, Static, Netmgmt, Other }
public enum RouteType { Direct, Indirect }
