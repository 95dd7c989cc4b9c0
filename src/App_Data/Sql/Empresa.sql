-- Schema of a company database (SQL Server, T-SQL), one per company (named in
-- PAINEL_ELNELOR.tbDataBases): users, profiles and system setup. Only the tables and columns the
-- service uses.
create table [dbo].[tbPerfil] (
    [tbPerfil_Id] int identity(1,1) not null primary key,
    [tbPerfil_Nome] varchar(100) not null,
    [tbPerfil_PerfilExterno] bit null default 0
)

create table [dbo].[tbUsuarios] (
    [tbUsuarios_Id] int identity(1,1) not null primary key,
    [tbUsuarios_Login] varchar(100) not null,
    [tbUsuarios_Senha] varchar(100) null,
    [tbUsuarios_Nome] varchar(200) null,
    [tbUsuarios_Email] varchar(200) null,
    [tbUsuarios_Bloqueado] bit null default 0,
    [tbUsuarios_TrocarSenha] bit null default 0,
    [tbPerfil_Id] int null,
    [tbUsuarios_DataUltimoLogin] datetime null,
    [tbUsuarios_TokenRecuperacao] varchar(100) null,
    [tbUsuarios_TokenExpiracao] datetime null
)

create table [dbo].[tbSetupSistema] (
    [tbSetupSistema_Id] int identity(1,1) not null primary key,
    [tbSetupSistema_Operadora] varchar(50) null,
    [tbSetupSistema_EmailRemetente] varchar(200) null,
    [tbSetupSistema_EmailSMTP] varchar(200) null,
    [tbSetupSistema_EmailPortaSaida] varchar(10) null,
    [tbSetupSistema_EmailSSL] bit null default 0,
    [tbSetupSistema_EmailUser] varchar(200) null,
    [tbSetupSistema_EmailPass] varchar(200) null
)
GO
