/*
 * Lists the three confirmation levels the versioned confirmation-initialization operation accepts.
 */
namespace Welteria.Services.Contracts
{
    public enum ConfirmationLevelEnum
    {
        PinRequired,
        
        NoPinRequired,

        TextChallengeResponse
    }
}
