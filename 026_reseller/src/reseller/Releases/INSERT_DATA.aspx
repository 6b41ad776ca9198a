<%@ Page Language="C#" AutoEventWireup="true" Inherits="reseller.Releases.INSERT_DATA" %>
