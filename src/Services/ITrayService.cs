/*
 * Contract for a tray icon: user data, optional click callback, WebSocket status text.
 */
using System;

namespace InformerNew.Services
{
    public interface ITrayService
    {
        void Initialize(UserDataService userDataService);
        Action? ClickHandler { get; set; }

        void SetWebSocketStatus(string status);

    }

   
}
