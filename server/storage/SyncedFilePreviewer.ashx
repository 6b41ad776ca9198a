<%@ WebHandler Language="C#" Class="VelteZo.SyncedFilePreviewer" %>
