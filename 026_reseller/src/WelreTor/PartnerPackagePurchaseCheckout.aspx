<%@ Page Language="C#" MasterPageFile="~/WizardAppPanel.Master" AutoEventWireup="true" Inherits="WelreTor.PartnerPackagePurchaseCheckout" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Localize ID="LocGlaCloEnt" runat="server" Visible="false" Text="Cloud Enterprise" />
    <asp:Localize ID="LocBraPacReq" runat="server" Visible="false" Text="Branded package request" />
    <asp:Localize ID="LocOneTimCha" runat="server" Visible="false" Text="One-time charge" />
    <asp:Localize ID="LocUS" runat="server" Visible="false" Text="US$" />
    <asp:Localize ID="LocMon" runat="server" Visible="false" Text="month" />
    <asp:Localize ID="LocPosFraDet" runat="server" Visible="false" Text="Possible fraud detected" />
    <asp:Localize ID="LocFaiToSchBraTasPleConSup" runat="server" Visible="false" Text="Failed to schedule the branding task, please contact support" />
    <asp:Localize ID="LocFaiToVal" runat="server" Visible="false" Text="Failed to validate the card:" />
    <p><asp:Label ID="ProductDesc" runat="server" /> - <asp:Label ID="ProductLine1" runat="server" /> <asp:Label ID="ProductLine2" runat="server" />
       <asp:Label ID="ProductLine2Memo" runat="server" />, <asp:Label ID="AfterTrial" runat="server" /></p>
    <asp:Label ID="ErrorMsg" runat="server" CssClass="error" />
    <p>Name on card: <asp:TextBox ID="NameOnCard" runat="server" /><asp:RequiredFieldValidator ID="reqName" runat="server" ControlToValidate="NameOnCard" Text="*" /></p>
    <p>Card number: <asp:TextBox ID="CardNo" runat="server" /><asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="CardNo" Text="*" /></p>
    <p>Expires: <asp:DropDownList ID="ExpMonth" runat="server">
        <asp:ListItem>01</asp:ListItem>
        <asp:ListItem>02</asp:ListItem>
        <asp:ListItem>03</asp:ListItem>
        <asp:ListItem>04</asp:ListItem>
        <asp:ListItem>05</asp:ListItem>
        <asp:ListItem>06</asp:ListItem>
        <asp:ListItem>07</asp:ListItem>
        <asp:ListItem>08</asp:ListItem>
        <asp:ListItem>09</asp:ListItem>
        <asp:ListItem>10</asp:ListItem>
        <asp:ListItem>11</asp:ListItem>
        <asp:ListItem>12</asp:ListItem>
    </asp:DropDownList> <asp:DropDownList ID="ExpYear" runat="server">
        <asp:ListItem>24</asp:ListItem>
        <asp:ListItem>25</asp:ListItem>
        <asp:ListItem>26</asp:ListItem>
        <asp:ListItem>27</asp:ListItem>
        <asp:ListItem>28</asp:ListItem>
        <asp:ListItem>29</asp:ListItem>
        <asp:ListItem>30</asp:ListItem>
        <asp:ListItem>31</asp:ListItem>
        <asp:ListItem>32</asp:ListItem>
        <asp:ListItem>33</asp:ListItem>
        <asp:ListItem>34</asp:ListItem>
        <asp:ListItem>35</asp:ListItem>
        <asp:ListItem>36</asp:ListItem>
        <asp:ListItem>37</asp:ListItem>
        <asp:ListItem>38</asp:ListItem>
        <asp:ListItem>39</asp:ListItem>
        <asp:ListItem>40</asp:ListItem>
        <asp:ListItem>41</asp:ListItem>
        <asp:ListItem>42</asp:ListItem>
        <asp:ListItem>43</asp:ListItem>
        <asp:ListItem>44</asp:ListItem>
        <asp:ListItem>45</asp:ListItem>
    </asp:DropDownList></p>
    <p>CVV: <asp:TextBox ID="CVNo" runat="server" /><asp:RequiredFieldValidator ID="RequiredFieldValidator3" runat="server" ControlToValidate="CVNo" Text="*" /></p>
    <p>Address: <asp:TextBox ID="AddrLine1" runat="server" /><asp:RequiredFieldValidator ID="RequiredFieldValidator4" runat="server" ControlToValidate="AddrLine1" Text="*" />
       <asp:TextBox ID="AddrLine2" runat="server" /></p>
    <p>City: <asp:TextBox ID="AddrCity" runat="server" /> State: <asp:TextBox ID="AddrState" runat="server" />
       Zip: <asp:TextBox ID="ZipCode" runat="server" /><asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="ZipCode" Text="*" /></p>
    <p>Country: <asp:DropDownList ID="CountryList" runat="server">
        <asp:ListItem Value="US">United States</asp:ListItem>
        <asp:ListItem Value="CA">Canada</asp:ListItem>
        <asp:ListItem Value="GB">United Kingdom</asp:ListItem>
        <asp:ListItem Value="DE">Germany</asp:ListItem>
        <asp:ListItem Value="FR">France</asp:ListItem>
        <asp:ListItem Value="AU">Australia</asp:ListItem>
    </asp:DropDownList> Phone: <asp:TextBox ID="PhoneNo" runat="server" /></p>
    <asp:LinkButton ID="LinkButton1" runat="server" Text="Pay" OnClick="LinkButton1_Click" />
    <asp:LinkButton ID="LinkButton2" runat="server" Text="Back" CausesValidation="false" OnClick="LinkButton2_Click" />
    <asp:LinkButton ID="LinkButton3" runat="server" Text="Change" CausesValidation="false" OnClick="LinkButton3_Click" />
    <asp:Button ID="Button2" runat="server" Text="Pay" OnClick="LinkButton1_Click" />
</asp:Content>
