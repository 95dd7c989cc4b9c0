-- Stand-in for SQL Server used to run the service here: sample data of PAINEL_ELNELOR (T-SQL),
-- loaded after src/App_Data/Sql/PAINEL_ELNELOR.sql.
set identity_insert [dbo].[tbServidores] on
insert into [dbo].[tbServidores] (tbServidores_Id, tbServidores_Server, tbServidores_User, tbServidores_Pass) values (1, '127.0.0.1,14330', 'web_brisania', 'standin')
-- a server that nothing answers on, for a company whose database can't be reached
insert into [dbo].[tbServidores] (tbServidores_Id, tbServidores_Server, tbServidores_User, tbServidores_Pass) values (2, '127.0.0.1,14339', 'web_brisania', 'standin')
set identity_insert [dbo].[tbServidores] off

set identity_insert [dbo].[tbDataBases] on
insert into [dbo].[tbDataBases] (Id, DatabaseName, tbServidores_Id, Ativo) values (1, 'EMPRESA_DEMO', 1, 1)
insert into [dbo].[tbDataBases] (Id, DatabaseName, tbServidores_Id, Ativo) values (2, 'EMPRESA_TIM', 1, 1)
insert into [dbo].[tbDataBases] (Id, DatabaseName, tbServidores_Id, Ativo) values (3, 'EMPRESA_FORA', 2, 1)
set identity_insert [dbo].[tbDataBases] off

set identity_insert [dbo].[tbclientes] on
insert into [dbo].[tbclientes] (Id, Identificacao, Status, URL, tbDataBases_Id) values (1, 'DEMO', 'ATIVO', 'http://demo.brisania.local', 1)
insert into [dbo].[tbclientes] (Id, Identificacao, Status, URL, tbDataBases_Id) values (2, 'TIMLOJA', 'ATIVO', 'https://timloja.brisania.local', 2)
insert into [dbo].[tbclientes] (Id, Identificacao, Status, URL, tbDataBases_Id) values (3, 'INATIVA', 'INATIVO', 'http://inativa.brisania.local', 1)
insert into [dbo].[tbclientes] (Id, Identificacao, Status, URL, tbDataBases_Id) values (4, 'PENDENTE', 'PENDENCIA FINANCEIRA', 'http://pendente.brisania.local', 1)
insert into [dbo].[tbclientes] (Id, Identificacao, Status, URL, tbDataBases_Id) values (5, 'FORADOAR', 'ATIVO', 'http://foradoar.brisania.local', 3)
set identity_insert [dbo].[tbclientes] off

set identity_insert [dbo].[tbProjetosParametros] on
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (1, 'CorSistema')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (2, 'ModuloADM')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (3, 'ModuloFinanceiro')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (4, 'ModuloConciliador')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (5, 'ModuloMetas')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (6, 'ModuloGC')
insert into [dbo].[tbProjetosParametros] (Id, Parametro) values (7, 'ModuloLoja')
set identity_insert [dbo].[tbProjetosParametros] off

-- DEMO (tbclientes 1)
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 1, '#0055AA')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 2, 'S')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 3, 'S')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 4, 'N')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 5, 'S')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 6, 'N')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (1, 7, 'S')
-- TIMLOJA (tbclientes 2)
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (2, 1, '#003399')
insert into [dbo].[tbClientesParametros] (tbClientes_Id, tbProjetosParametros_Id, Valor) values (2, 2, 'S')

insert into [dbo].[tbUsuarios] (tbUsuarios_Login, tbUsuarios_Bloqueado) values ('joao', 0)
GO
