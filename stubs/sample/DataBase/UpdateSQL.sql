update CRM_SystemParameter set [Value]=N'2.0' where Parameter=N'Version'
GO
