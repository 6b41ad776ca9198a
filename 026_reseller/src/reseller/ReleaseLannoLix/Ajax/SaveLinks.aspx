<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.ReleaseLannoLix.Ajax.SaveLinks" %>
