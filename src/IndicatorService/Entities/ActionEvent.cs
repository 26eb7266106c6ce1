/*
 * Names the action an indicator records; Create is its only value.
 */
namespace GALREVAN.IndicatorService.Entities
{
    public enum ActionEvent
    {
        Create
    }
}
