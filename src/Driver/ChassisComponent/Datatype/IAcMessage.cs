/*
 * A message whose type and content are both exposed as untyped objects.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public interface IAcMessage
    {
        object Type { get; }
        object Content { get; }
    }
}
