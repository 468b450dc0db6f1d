<%@ Page Language="C#" %>
<%@ Register TagPrefix="lorlevo" Namespace="Lorlevo.SPS2007.WebParts" Assembly="Calendar" %>
<!DOCTYPE html>
<html>
<head>
    <title>Lorlevo Calendar</title>
</head>
<body>
    <form runat="server">
        <lorlevo:LorlevoCalendar ID="Calendar1" runat="server" />
    </form>
</body>
</html>
