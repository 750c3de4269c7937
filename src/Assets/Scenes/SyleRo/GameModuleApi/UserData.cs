/*
 * Property bag for one user's session and account values: a one-time token, an access token, an
 * id, a permission level, gold and skin choices.
 */
using Assets.Scenes.SyleRo.Models;

namespace Assets.Scenes.SyleRo
{
    public class UserData
    {
        public OneTimeToken OneTimeToken { get; set; }

        public string AccessToken { get; set; }

        public string RentevanId { get; set; }

        public int PermissionLevel { get; set; }

        public int Gold { get; set; }

        public int Skin { get; set; }

        public int[] AvailableSkins { get; set; }
    }
}
