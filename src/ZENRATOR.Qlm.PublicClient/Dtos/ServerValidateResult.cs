/*
 * A positional record that holds the validity flag, the connection-success flag and a detailed
 * message, and is compared by value.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record ServerValidateResult(bool Valid, bool ConnectionSuccessful, string DetailedMessage);
