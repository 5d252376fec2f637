/*
 * Topic kinds; SendMessage sends the member's name, such as Robot.
 */
namespace Misadex.IntegrationHub.Models
{
    public enum TopicType
    {
        Robot
    }
}
