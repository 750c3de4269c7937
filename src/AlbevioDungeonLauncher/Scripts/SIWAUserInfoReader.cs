/*
 * Stores and loads one user id under the PlayerPrefs key SIWA_USERID. The reader returns an empty
 * id when the key is absent. The writer sets the key only once, and if the key already exists it
 * logs an error instead of overwriting it.
 */
using System.Text;
using System.Security.Cryptography;
using UnityEngine;

public class SIWAUserInfo
{
    public string userId;

    public SIWAUserInfo()
    {
        userId = string.Empty;
    }
}

public class SIWAUserInfoReader
{
    public SIWAUserInfo Read()
    {
        SIWAUserInfo ret = new SIWAUserInfo();

        if (PlayerPrefs.HasKey("SIWA_USERID"))
        {
            ret.userId = PlayerPrefs.GetString("SIWA_USERID");
        }

        return ret;
    }
}

public class SIWAUserInfoWriter
{
    public void Write(SIWAUserInfo userInfo)
    {
        if (!PlayerPrefs.HasKey("SIWA_USERID"))
        {
            PlayerPrefs.SetString("SIWA_USERID", userInfo.userId);
        }
        else
        {
            Debug.LogError("playerprefs key duplicated {SIWA_USERID}");
        }
    }
}
