<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.Releases.Default" %>
