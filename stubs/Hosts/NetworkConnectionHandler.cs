/*
 * Stand-in for the game's network handler, not the game: it connects Photon before it runs a
 * queued action, and NetworkRestart disconnects and reloads the scene, which builds a new handler.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
public class NetworkConnectionHandler : MonoBehaviour {
    public static NetworkConnectionHandler instance;
    void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoActionWhenConnected(Action action) {
        if (PhotonNetwork.IsConnectedAndReady) { action(); return; }
        PhotonNetwork.ConnectUsingSettings(PhotonNetwork.PhotonServerSettings.AppSettings, false);
        StartCoroutine(WhenConnected(action));
    }
    IEnumerator WhenConnected(Action action) {
        while (!PhotonNetwork.IsConnectedAndReady) yield return null;
        action();
    }
    public void NetworkRestart() {
        PhotonNetwork.Disconnect();
        Engine.LoadScene();
    }
}
