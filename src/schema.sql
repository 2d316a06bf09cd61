create table t_jh_package_info(flow_id int identity(1,1) primary key, package_no varchar(20), sheet_no varchar(20), oper_id varchar(20), oper_date datetime, print_flag char(1), print_date datetime);
create table t_sys_operator(oper_id varchar(20), branch_no varchar(20));
create table t_jh_sheet_detail(sheet_no varchar(20), package_no varchar(20), voucher_no varchar(20));
create table t_wm_sheet_master(sheet_no varchar(20), supcust_no varchar(20));
create table t_bd_supcust_info(supcust_no varchar(20), sup_name varchar(100));
create table t_im_sheet_master(sheet_no varchar(20), d_branch_no varchar(20));
create table t_pm_sheet_master(sheet_no varchar(20), branch_no varchar(20));
create table t_bd_branch_info(branch_no varchar(20), branch_name varchar(100));
