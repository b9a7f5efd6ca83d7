-- PostgreSQL schema of the back end: the exporter's tables (005).
CREATE TABLE tabelas_verticais (codigo integer PRIMARY KEY, descricao varchar(100), codigo_tipo integer,
  fisica char(1), codigo_empresa integer, apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_exportacao (codigo integer PRIMARY KEY, codigo_tabela integer, data_hora timestamp,
  registro_inicial integer, registro_final integer, status integer, codigo_regra integer, mensagem_erro varchar(500),
  identificador_tarefa varchar(100), identificador_lote varchar(100), apagado char(1) DEFAULT 'F');
CREATE TABLE tab_pacote_exportacao (codigo integer PRIMARY KEY, descricao varchar(100), codigo_transportador integer,
  apagado char(1) DEFAULT 'F');
CREATE TABLE tab_pacote_tabelas_verticais (codigo integer PRIMARY KEY, codigo_pacote integer, codigo_tabela integer,
  sequencia integer, apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_regra_exp (codigo integer PRIMARY KEY, codigo_tabela integer, codigo_pacote integer,
  codigo_tipo integer, hora time, dia_mes integer, dia_semana integer, intervalo_pooling integer, tamanho_lote integer,
  ultima_verificacao timestamp, data_execucao timestamp, identificador_tarefa varchar(100), apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_scripts (codigo integer PRIMARY KEY, codigo_tabela integer, codigo_tipo integer,
  descricao varchar(100), script text, apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_campos (codigo integer PRIMARY KEY, codigo_tabela integer, descricao varchar(100),
  codigo_campo_tipo integer, mascara varchar(50), tamanho integer, casas_decimais integer, nome_amigavel varchar(100),
  script text, exclusivo char(1), visivel char(1), obrigatorio char(1), label varchar(100), apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_repositorio (codigo integer PRIMARY KEY, codigo_controle integer, codigo_grupo integer,
  codigo_pk_pai integer, codigo_campo integer, codigo_tabela integer, valor_string varchar(500), valor_inteiro integer,
  valor_float double precision, valor_datetime timestamp, apagado char(1) DEFAULT 'F');
CREATE TABLE tab_vert_transportador (codigo integer PRIMARY KEY, codigo_empresa integer, codigo_tipo integer,
  url_servico varchar(200), usuario varchar(50), senha varchar(50), apagado char(1) DEFAULT 'F');
