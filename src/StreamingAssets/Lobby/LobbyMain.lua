print("LobbyMain: lobby started")
