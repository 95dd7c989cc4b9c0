-- Stand-in for SQL Server used to run the service here: sample data of the company database
-- EMPRESA_TIM (T-SQL), loaded after src/App_Data/Sql/Empresa.sql.
set identity_insert [dbo].[tbPerfil] on
insert into [dbo].[tbPerfil] (tbPerfil_Id, tbPerfil_Nome, tbPerfil_PerfilExterno) values (1, 'Gerente', 0)
insert into [dbo].[tbPerfil] (tbPerfil_Id, tbPerfil_Nome, tbPerfil_PerfilExterno) values (2, 'Consultor TIM', 1)
set identity_insert [dbo].[tbPerfil] off

set identity_insert [dbo].[tbUsuarios] on
insert into [dbo].[tbUsuarios] (tbUsuarios_Id, tbUsuarios_Login, tbUsuarios_Senha, tbUsuarios_Nome, tbUsuarios_Email, tbUsuarios_Bloqueado, tbUsuarios_TrocarSenha, tbPerfil_Id)
values (1, 'carlos', 'senha321', 'Carlos Rocha', 'carlos@timloja.local', 0, 0, 1),
       (2, 'ana', NULL, 'Ana Paula', 'ana@timloja.local', 0, 0, 2),
       (3, 'ELNELOR', 'x', 'Suporte ELNELOR', 'suporte@elnelor.local', 0, 0, 1)
set identity_insert [dbo].[tbUsuarios] off

insert into [dbo].[tbSetupSistema] (tbSetupSistema_Operadora, tbSetupSistema_EmailRemetente, tbSetupSistema_EmailSMTP, tbSetupSistema_EmailPortaSaida, tbSetupSistema_EmailSSL, tbSetupSistema_EmailUser, tbSetupSistema_EmailPass)
values ('TIM', 'nao-responda@demo.local', '127.0.0.1', '2525', 0, '', '')
GO
