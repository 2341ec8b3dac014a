/*
 * Names the three outcomes of a connection claim, numbered zero to two.
 */
namespace Singular.Runtime.Local;

public enum ConnectionClaim
{
    Accepted = 0,
    NotExpected = 1,
    WrongToken = 2,
}
