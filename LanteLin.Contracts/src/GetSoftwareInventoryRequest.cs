/*
 * Request record with no fields, so any two instances compare equal.
 */
namespace LanteLin.Contracts;

public sealed record GetSoftwareInventoryRequest;
