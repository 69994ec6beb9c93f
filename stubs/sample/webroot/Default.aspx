<%@ Page Language="C#" %><html><body>CRM</body></html>
