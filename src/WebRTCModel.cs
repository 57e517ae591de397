namespace CommonRemoteControl
{
    /// <summary>
    /// A remote-control session's WebRTC state; here, the secure display it is shown on.
    /// </summary>
    public class WebRTCModel
    {
        public string DisplaysInfo { get; private set; }
        public string TokenID { get; private set; }
        public int Hwnd { get; private set; }

        public void SetSecureDisplay(string displaysInfo, string tokenID, int hwnd)
        {
            DisplaysInfo = displaysInfo;
            TokenID = tokenID;
            Hwnd = hwnd;
        }
    }
}
