-- Schema of the panel database PAINEL_ELNELOR (SQL Server, T-SQL): companies, their databases and
-- servers, parameters, and the LogProjetos logs. Only the tables and columns the service uses.
create schema LogProjetos
GO

create table [dbo].[tbServidores] (
    [tbServidores_Id] int identity(1,1) not null primary key,
    [tbServidores_Server] varchar(200) null,
    [tbServidores_User] varchar(100) null,
    [tbServidores_Pass] varchar(100) null
)

create table [dbo].[tbDataBases] (
    [Id] int identity(1,1) not null primary key,
    [DatabaseName] varchar(200) not null,
    [tbServidores_Id] int not null,
    [Ativo] bit not null default 1
)

create table [dbo].[tbclientes] (
    [Id] int identity(1,1) not null primary key,
    [Identificacao] varchar(100) not null,
    [Status] varchar(50) null,
    [URL] varchar(500) null,
    [tbDataBases_Id] int not null
)

create table [dbo].[tbProjetosParametros] (
    [Id] int identity(1,1) not null primary key,
    [Parametro] varchar(100) not null
)

create table [dbo].[tbClientesParametros] (
    [Id] int identity(1,1) not null primary key,
    [tbClientes_Id] int not null,
    [tbProjetosParametros_Id] int not null,
    [Valor] varchar(1000) null
)

create table [dbo].[tbUsuarios] (
    [tbUsuarios_Id] int identity(1,1) not null primary key,
    [tbUsuarios_Login] varchar(100) not null,
    [tbUsuarios_Bloqueado] bit not null default 0
)

create table [LogProjetos].[tbLogAcessos] (
    [Id] bigint identity(1,1) not null primary key,
    [IdentificacaoEmpresa] varchar(100) null,
    [Login] varchar(100) null,
    [ResultadoAutenticacao] varchar(100) null,
    [Database_Id] bigint null,
    [IpMaquina] varchar(100) null,
    [TokenAcesso] varchar(100) null,
    [DataHora] datetime null
)

create table [LogProjetos].[LogSistema] (
    [Id] bigint identity(1,1) not null primary key,
    [Database_id] bigint null,
    [DataHoraRegistro] datetime null,
    [UsuarioId] bigint null,
    [NomeUsuario] varchar(200) null,
    [TabelaRegistro] varchar(200) null,
    [RegistroId] bigint null,
    [JSONDadosAntigo] nvarchar(max) null,
    [JSONDadosNovo] nvarchar(max) null
)
GO
