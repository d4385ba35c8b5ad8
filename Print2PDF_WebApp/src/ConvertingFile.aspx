<%@ Page Language="C#" AutoEventWireup="false" Inherits="Print2PDF_WebApp.WebForm1" %>
<html>
	<head>
		<title>Print2PDF</title>
	</head>
	<body>
		<form id="Form1" method="post" enctype="multipart/form-data" runat="server">
			<input id="file1" type="file" runat="server">
			<asp:DropDownList id="Profiles" runat="server"></asp:DropDownList>
			<asp:Button id="Button1" runat="server" Text="Convert"></asp:Button>
			<p><asp:Literal id="Literal1" runat="server"></asp:Literal></p>
			<a href="http://www.dalvavia.com/">www.dalvavia.com</a>
		</form>
	</body>
</html>
