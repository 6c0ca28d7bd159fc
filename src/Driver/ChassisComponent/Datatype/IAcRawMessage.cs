/*
 * A raw message exposing type, id and command bytes plus untyped content.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public interface IAcRawMessage
    {
        byte Type { get; }
        byte Id { get; }
        byte Cmd { get; }
        object Content { get; }
    }
}
