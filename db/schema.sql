-- Tables read and written by the library (SQLite). Applied to an empty database on first open.
CREATE TABLE RegistoDiario (Id INTEGER PRIMARY KEY AUTOINCREMENT, Data TEXT NOT NULL, AnoLetivo INTEGER, IdProfessor INTEGER, IdTurma INTEGER, Publicado INTEGER NOT NULL DEFAULT 0, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioConfiguracao (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdConfiguracao TEXT, IdAno INTEGER, AnoLetivo INTEGER, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioAvaliacao (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdDescritor TEXT, Descritor TEXT, Avaliacao TEXT, IdAluno INTEGER, IdMatricula INTEGER, IdConfiguracao TEXT, IdRegistoDiario INTEGER,
    IdTipoEmoji INTEGER, DataHora TEXT, Texto TEXT, DeletedOn TEXT, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioReacao (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdRegistoDiario INTEGER, IdMatricula INTEGER, IdReacao INTEGER, Comentario TEXT, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioCartaz (Id INTEGER PRIMARY KEY AUTOINCREMENT, Titulo TEXT, Descricao TEXT, LinkUrl TEXT, LinkTexto TEXT, Publicado INTEGER NOT NULL DEFAULT 0, IdRegistoDiario INTEGER, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioCartazFicheiros (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdCartaz INTEGER, IdFicheiro INTEGER, NomeFicheiro TEXT, Tipo INTEGER, Ordem INTEGER, UpdatedBy TEXT);
CREATE TABLE RegistoDiarioCartazAlunos (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdAluno INTEGER, IdCartaz INTEGER, UpdatedBy TEXT);
CREATE TABLE NewModelPersistence (Chave TEXT PRIMARY KEY, Modelo TEXT);
CREATE TABLE Ficheiro (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome TEXT, Conteudo BLOB);

CREATE TABLE Escola (PK_Escola INTEGER PRIMARY KEY, NIF TEXT, Pais TEXT);
CREATE TABLE Configuracao (Fk_Escola INTEGER PRIMARY KEY, NumeroNaPautaProcesso INTEGER NOT NULL DEFAULT 0, OrdenacaoAlunos INTEGER NOT NULL DEFAULT 0);
CREATE TABLE AnoEscolar (PK_AnoEscolar INTEGER PRIMARY KEY, Designacao TEXT, NivelEnsino INTEGER, Idade INTEGER);
CREATE TABLE Turma (PK_Turma INTEGER PRIMARY KEY, Nome TEXT, AnoLetivo INTEGER);
CREATE TABLE Aluno (PK_Aluno INTEGER PRIMARY KEY, Nome TEXT, Processo INTEGER, DataNascimento TEXT);
CREATE TABLE SituacaoMatricula (PK_Situacao INTEGER PRIMARY KEY, Abreviatura TEXT, Matriculado INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Matricula (PK_Matricula INTEGER PRIMARY KEY, Fk_Aluno INTEGER, Fk_Turma INTEGER, Fk_Ano INTEGER, Ordem INTEGER, Fk_SituacaoDaMatricula INTEGER, DataSituacaoDaMatricula TEXT);
CREATE TABLE EncarregadoEducacao (PK_EncarregadoEducacao INTEGER PRIMARY KEY, Fk_Aluno INTEGER, Nome TEXT, Email TEXT, Tipo INTEGER, Parentesco TEXT);
CREATE TABLE Utilizador (PK_Utilizador INTEGER PRIMARY KEY, Fk_Professor INTEGER, Nome TEXT);

CREATE TABLE Ocorrencia (PK_Ocorrencia INTEGER PRIMARY KEY, NomeOcorrencia TEXT, Presenca INTEGER NOT NULL DEFAULT 0);
CREATE TABLE OcorrenciaAluno (Id INTEGER PRIMARY KEY AUTOINCREMENT, FK_Matricula INTEGER, Data TEXT, FK_Ocorrencia INTEGER);
CREATE TABLE AvaliacaoDiaria (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdAluno INTEGER, IdProfessor INTEGER, IdTurma INTEGER, Data TEXT, AtividadeParticipativa INTEGER, Classificacao INTEGER,
    Comportamento INTEGER, Pontualidade INTEGER, TrabalhoCasa INTEGER, TrabalhoGrupo INTEGER);
CREATE TABLE TipoEmoji (Id INTEGER PRIMARY KEY, Codigo TEXT);
INSERT INTO TipoEmoji (Id, Codigo) VALUES (1, 'gostei-muito'), (2, 'gostei'), (3, 'nao-gostei');

CREATE TABLE MensagemAlunoApp (Id TEXT PRIMARY KEY, NifEscola TEXT, AnoLetivo INTEGER, IdAluno INTEGER, IdTurma INTEGER, Titulo TEXT, Mensagem TEXT, Data TEXT,
    IdUtilizadorEmissor INTEGER, IdMensagemAgrupada TEXT, Referencia TEXT, UpdatedBy TEXT);
CREATE TABLE MensagemAlunoAppDestinatario (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdMensagem TEXT, IdEncarregadoEducacao INTEGER, Email TEXT, Tipo INTEGER, Parentesco TEXT);
CREATE TABLE Mensagem (Id INTEGER PRIMARY KEY AUTOINCREMENT, Titulo TEXT, Descricao TEXT, Data TEXT);
CREATE TABLE MensagemDestinatario (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdMensagem INTEGER, IdUtilizador INTEGER);
