-- Stand-in for SQL Server used to run the service here: sample data of the company database
-- EMPRESA_DEMO (T-SQL), loaded after src/App_Data/Sql/Empresa.sql.
set identity_insert [dbo].[tbPerfil] on
insert into [dbo].[tbPerfil] (tbPerfil_Id, tbPerfil_Nome, tbPerfil_PerfilExterno) values (1, 'Administrador', 0)
set identity_insert [dbo].[tbPerfil] off

set identity_insert [dbo].[tbUsuarios] on
insert into [dbo].[tbUsuarios] (tbUsuarios_Id, tbUsuarios_Login, tbUsuarios_Senha, tbUsuarios_Nome, tbUsuarios_Email, tbUsuarios_Bloqueado, tbUsuarios_TrocarSenha, tbPerfil_Id)
values (1, 'joao', 'senha123', N'João da Silva', 'joao@demo.local', 0, 0, 1),
       (2, 'maria', 'senha456', 'Maria Souza', 'maria@demo.local', 0, 1, 1),
       (3, 'pedro', 'senha789', 'Pedro Lima', 'pedro@demo.local', 1, 0, 1),
       (4, 'ELNELOR', 'x', 'Suporte ELNELOR', 'suporte@elnelor.local', 0, 0, 1),
       (5, 'ana.dup', 'a1', 'Ana Dup', 'compartilhado@demo.local', 0, 0, 1),
       (6, 'bia.dup', 'b1', 'Bia Dup', 'compartilhado@demo.local', 0, 0, 1),
       (7, 'lucas', 'senha147', 'Lucas Alves', 'lucas@demo.local', 0, 0, 1)
set identity_insert [dbo].[tbUsuarios] off

insert into [dbo].[tbSetupSistema] (tbSetupSistema_Operadora, tbSetupSistema_EmailRemetente, tbSetupSistema_EmailSMTP, tbSetupSistema_EmailPortaSaida, tbSetupSistema_EmailSSL, tbSetupSistema_EmailUser, tbSetupSistema_EmailPass)
values ('CLARO', 'nao-responda@demo.local', '127.0.0.1', '2525', 0, '', '')
GO
