USE [DatabaseName]
GO
IF COL_LENGTH('dbo.Users', 'Email') IS NULL
	ALTER TABLE [dbo].[Users] ADD [Email] NVARCHAR(256) NULL
GO
