/*
 * Stand-in for the lobby mod (assembly RoundsWithFriends), not the mod: the private room handler
 * whose grid shows while the lobby is open, and HostPrivate, which creates a private room once the
 * game has connected.
 */
using System;
using Photon.Pun;
using UnityEngine;
namespace RWF {
    public class PrivateRoomHandler : MonoBehaviour {
        public static PrivateRoomHandler instance;
        GameObject grid;
        void Awake() {
            instance = this;
            grid = new GameObject("Grid");
            grid.transform.SetParent(transform, false);
            grid.SetActive(false);
        }
        public void Open() { grid.SetActive(true); }
    }
    public static class NetworkConnectionHandlerExtensions {
        public static void HostPrivate(this NetworkConnectionHandler instance) {
            instance.DoActionWhenConnected(() => PhotonNetwork.CreateRoom(Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant()));
        }
    }
}
